namespace MideRo.Graphics.VolumetricClouds
{
    /// <summary>
    /// The level's cloud settings as read from its file; CloudManager.Init builds the clouds from
    /// them.
    /// </summary>
    public class CloudMetadata
    {
        /// <summary>
        /// Multiplies how many clouds the level gets.
        /// </summary>
        public float CloudsAmountModifier { get; set; }

        /// <summary>
        /// Each cloud gets a grey between these two, from 0 (black) to 1 (white).
        /// </summary>
        public float MinCloudColor { get; set; }
        public float MaxCloudColor { get; set; }
    }
}
