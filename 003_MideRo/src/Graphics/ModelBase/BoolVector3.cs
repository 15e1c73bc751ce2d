using Microsoft.Xna.Framework;

namespace MideRo.Graphics.ModelBase
{
    /// <summary>
    /// Just a storage class for bools containig xyz (only used in ModelPositioned)
    /// </summary>
    public class BoolVector3
    {
        public bool X { get; set; }
        public bool Y { get; set; }
        public bool Z { get; set; }

        /// <summary>
        /// The parameters share the property names, hence the this. prefix.
        /// </summary>
        public BoolVector3( bool X, bool Y, bool Z )
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }

        /// <summary>
        /// True when at least one axis is set.
        /// </summary>
        internal bool Any()
        {
            // ReSharper disable ConditionIsAlwaysTrueOrFalse
            if( X == true || Y == true || Z == true )
                return true;
            else
                return false;
            // ReSharper restore ConditionIsAlwaysTrueOrFalse
        }
    }

}
