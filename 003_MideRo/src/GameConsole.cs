using System;
using System.Collections.Generic;

namespace MideRo
{
    /// <summary>
    /// The game's log. Every line also goes to standard output; the last lines are kept so the
    /// screen can show them. Lines come from worker tasks too, so access is locked.
    /// </summary>
    public class GameConsole
    {
        public const int MaxMessages = 20;

        private static readonly Lazy<GameConsole> lazy = new Lazy<GameConsole>(() => new GameConsole());

        public static GameConsole Instance { get { return lazy.Value; } }

        private readonly Queue<string> _messages = new Queue<string>();

        public void WriteLine(string message)
        {
            lock (_messages)
            {
                _messages.Enqueue(message);
                if (_messages.Count > MaxMessages)
                {
                    _messages.Dequeue();
                }
            }
            Console.WriteLine(message);
        }

        /// <summary>
        /// Oldest first.
        /// </summary>
        public List<string> GetLastMessages()
        {
            lock (_messages)
            {
                return new List<string>(_messages);
            }
        }
    }
}
