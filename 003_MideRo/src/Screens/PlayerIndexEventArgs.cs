using Microsoft.Xna.Framework;
using System;

namespace MideRo.Screens
{
    /// <summary>
    /// Custom event argument which includes the index of the player who is responsible for the event.
    /// Usefull when a MenueEntry is selected.
    /// </summary>
    public class PlayerIndexEventArgs : EventArgs
    {
        #region Private fields

        /// <summary>
        /// Set once in the constructor and exposed without a setter, so the index cannot change
        /// after the event is raised.
        /// </summary>
        private PlayerIndex _playerIndex;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="playerIndex">Instance of player.</param>
        public PlayerIndexEventArgs(PlayerIndex playerIndex)
        {
            _playerIndex = playerIndex;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Gets current playet index.
        /// </summary>
        public PlayerIndex PlayerIndex
        {
            get { return _playerIndex; }
        }

        #endregion
    }
}
