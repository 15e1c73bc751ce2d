using System.Collections.Generic;
using System.Linq;

namespace MideRo
{
    /// <summary>
    /// A screen's view of the game's log: the lines that fit on screen, newest last.
    /// </summary>
    public class ConsoleOutput
    {
        public const int VisibleLines = 10;

        public List<string> GetLastMessages()
        {
            var messages = GameConsole.Instance.GetLastMessages();
            return messages.Skip(messages.Count - VisibleLines).ToList();
        }
    }
}
