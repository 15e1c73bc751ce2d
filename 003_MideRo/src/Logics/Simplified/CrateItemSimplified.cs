/*
 * Builds a reduced snapshot of a crate or item: its editor id, its original position, and whether
 * it is a crate, which holds only for BonusCrate instances.
 */
using Microsoft.Xna.Framework;

namespace MideRo.Logics.Simplified
{
	public class CrateItemSimplified
    {
        public int EditorId { get; private set; }
        private bool _isCrate;
        private bool _isItem;
        /// <summary>
        /// Setting either flag sets the other to its negation, so IsCrate and IsItem always stay
        /// opposite once either has been assigned, as the constructor always does.
        /// </summary>
        public bool IsCrate
        {
            get { return _isCrate; }
            set
            {
                _isCrate = value;
                _isItem = !value;
            }
        }
        public bool IsItem
        {
            get { return _isItem; }
            set
            {
                _isItem = value;
                _isCrate = !value;
            }
        }
        public Vector3 Position { get; private set; }

        public CrateItemSimplified(ICrateItem crateItem)
        {
            EditorId = crateItem.EditorId;
            if (crateItem is BonusCrate)
            {
                IsCrate = true;
            }
            else
            {
                IsCrate = false;
            }

            Position = crateItem.OrgPosition;
        }
    }
}
