/*
 * Builds a screen-space ambient occlusion image from a depth texture and blends it with the
 * rendered scene, drawing each full-screen pass through the shared Quad. The constructor loads the
 * effects and a random-normal texture, creates four back-buffer-sized render targets and derives
 * the far-frustum corner. DrawSSAO computes occlusion into whatever target the caller has bound.
 * DrawBlur blurs SSAOFrame horizontally and then vertically, leaving the result in SSAOTargetBlur
 * and pointing SSAOBlurred at it. DrawFinalPass reads SSAOBlurred, so it depends on DrawBlur
 * having run, and it draws either the merged image or one debug texture, depending on Status.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Others;

namespace MideRo.Graphics
{
    public class SSAO
    {
        #region Render infrastructure

        public Effect QuadRenderEffect { get; set; }
        public Effect BlurEffect { get; set; }
        public Effect FinalPassEffect { get; set; }
        public Effect ModelEffect { get; set; }
        
        /// <summary>
        /// Quad is not created in this class. It must be assigned before DrawSSAO, DrawBlur or the
        /// two composition cases of DrawFinalPass, since each of them calls Quad.Render.
        /// </summary>
        public QuadRenderComponent Quad;
        public RenderTarget2D SceneTarget { get; set; }
        public RenderTarget2D DepthTarget { get; set; }
        public RenderTarget2D SSAOTarget { get; set; }
        public RenderTarget2D SSAOTargetBlur { get; set; }
        /// <summary>
        /// SceneFrame, DepthFrame and SSAOFrame are read by the draw methods but never assigned in
        /// this class; the caller supplies them.
        /// </summary>
        public Texture2D SceneFrame { get; set; }
        public Texture2D DepthFrame { get; set; }
        public Texture2D SSAOFrame { get; set; }
        public Texture2D SSAOBlurred { get; set; }
        public Texture2D RandNormal { get; set; }

        private SpriteBatch sprite;
        /// <summary>
        /// The presentation parameters are kept so that the sprite-drawn debug views in
        /// DrawFinalPass are stretched to the back-buffer size.
        /// </summary>
        private PresentationParameters pp;
        #endregion

        #region Effect Attribs
        /// <summary>
        /// Status selects what DrawFinalPass draws; the constructor starts it at ShadedComposition.
        /// </summary>
        public SSAOStatus Status { get; set; }
        /// <summary>
        /// Range is passed to the shader as sampleRadius and Factor as distanceScale; both start at
        /// 0 in the constructor.
        /// </summary>
        public float Range { get; set; }
        public float Factor { get; set; }
        /// <summary>
        /// Holds (half-width, half-height, aspect ratio) of the far plane, as computed by
        /// CalculateFrustum.
        /// </summary>
        public Vector3 FrustumCorner { get; set; }
        #endregion
        
        

        /// <summary>
        /// The random-normal texture and all four effects are loaded from fixed content paths.
        /// </summary>
        public SSAO(string randomNormalTexture, ContentManager content, PresentationParameters pp, GraphicsDevice device, Camera cam)
        {
            //Load the random texture and the effect
            RandNormal = content.Load<Texture2D>("Effects/SSAO/RANDOMNORMAL");
            ModelEffect = content.Load<Effect>("Effects/SSAO/DepthAndShade");
            QuadRenderEffect = content.Load<Effect>("Effects/SSAO/SSAOEffect");
            BlurEffect = content.Load<Effect>("Effects/SSAO/BlurEffect");
            FinalPassEffect = content.Load<Effect>("Effects/SSAO/SSAOFinalPass");

            //Setting up the render target
            SceneTarget = new RenderTarget2D(device, pp.BackBufferWidth, pp.BackBufferHeight, false, // no mip-mapping
                                          SurfaceFormat.Color,                 // regular color
                                          DepthFormat.Depth16);                // we need a depth for 3D rendering
            DepthTarget = new RenderTarget2D(device, pp.BackBufferWidth, pp.BackBufferHeight, false, // no mip-mapping
                                          SurfaceFormat.Vector4,                // floating point values written by the shader
                                          DepthFormat.Depth16);                // native depth need for 3d rendering to the buffer
            // This overload creates a Color target with no mipmaps and no depth buffer, which is
            // enough for full-screen passes that need no depth test.
            SSAOTarget = new RenderTarget2D(device, pp.BackBufferWidth, pp.BackBufferHeight);
            SSAOTargetBlur = new RenderTarget2D(device, pp.BackBufferWidth, pp.BackBufferHeight);

            Range = 0;
            Factor = 0;

            //Setting up the frustum corners
            FrustumCorner = CalculateFrustum(cam.FarPlane, pp);

            //Setting up the rest of the inner attribs
            sprite = new SpriteBatch(device);
            Status = SSAOStatus.ShadedComposition;
            this.pp = pp;
        }

        //calculates the frustum for a camera
        private Vector3 CalculateFrustum(float FarPlane, PresentationParameters pp)
        {
            // Float division keeps the fractional ratio, so 1920x1080 gives about 1.78 and a
            // portrait back buffer gives a value below 1.
            float AspectRatio = (float)pp.BackBufferWidth / pp.BackBufferHeight;
            // The half-height at the far plane uses a fixed 60° vertical field of view, because
            // tan(π/6) = tan(30°) ≈ 0.577. With a far plane of 1000 and an aspect of 1.78, the
            // result is about (1026, 577, 1.78).
            float FrustumHeight = (float)Math.Tan(Math.PI / 6) * FarPlane;
            return new Vector3(FrustumHeight * AspectRatio,
                               FrustumHeight,
                               AspectRatio);
        }

        /// <summary>
        /// All shader inputs are bound and one full-screen quad is drawn. No render target is set
        /// here, so the caller must bind the occlusion target before calling.
        /// </summary>
        public void DrawSSAO(GameTime gameTime, Camera cam)
        {
            QuadRenderEffect.Parameters["depthTexture"].SetValue(DepthFrame);
            QuadRenderEffect.Parameters["randomTexture"].SetValue(RandNormal);
            QuadRenderEffect.Parameters["sampleRadius"].SetValue(Range);
            QuadRenderEffect.Parameters["distanceScale"].SetValue(Factor);
            QuadRenderEffect.Parameters["Projection"].SetValue(cam.ProjectionMatrix);
            QuadRenderEffect.Parameters["cornerFustrum"].SetValue(FrustumCorner);
            // The resolution comes from Settings rather than from the back-buffer size stored in
            // pp.
            QuadRenderEffect.Parameters["x"].SetValue(Settings.xRes);
            QuadRenderEffect.Parameters["y"].SetValue(Settings.yRes);
            //"Turn on" the effect pass
            QuadRenderEffect.Techniques[0].Passes[0].Apply();
            // The corners (-1,-1) and (1,1) span the whole clip-space square.
            Quad.Render(Vector2.One * -1, Vector2.One);
        }

        /// <summary>
        /// Creates a new target with the same size, format, depth format, multisample count and
        /// usage, then copies every mip level through a Color array.
        /// </summary>
        private static RenderTarget2D CloneRenderTarget(RenderTarget2D target)
        {
            var clonedTarget = new RenderTarget2D(
                target.GraphicsDevice,
                target.Width,
                target.Height,
                target.LevelCount > 1, // mipmaps
                target.Format,
                target.DepthStencilFormat,
                target.MultiSampleCount,
                target.RenderTargetUsage);

            // Copy the data level by level to handle mipmaps.
            for (int level = 0; level < target.LevelCount; level++)
            {
                // Each mip level halves the size, clamped to at least 1. With a width of 1280,
                // level 3 is 160 wide; a level that works out to 0.75 becomes 1.
                double levelWidth = target.Width / Math.Pow(2, level);
                double levelHeight = target.Height / Math.Pow(2, level);
                var width = levelWidth < 1 ? 1 : (int)levelWidth;
                var height = levelHeight < 1 ? 1 : (int)levelHeight;

                var data = new Color[width * height];
                // A null rectangle reads, and later writes, the whole level.
                target.GetData(level, null, data, 0, data.Length);
                clonedTarget.SetData(level, null, data, 0, data.Length);
            }

            return clonedTarget;
        }

        /// <summary>
        /// The blur is separable and runs in two passes into SSAOTargetBlur. The first pass steps
        /// one texel along X; its output is copied into a temporary target so the second pass,
        /// stepping one texel along Y, can sample it while writing back into SSAOTargetBlur. Each
        /// call allocates and then disposes one full-size copy.
        /// </summary>
        public void DrawBlur(GameTime gameTime, GraphicsDevice device)
        {
            device.SetRenderTarget(SSAOTargetBlur);
            BlurEffect.CurrentTechnique = BlurEffect.Techniques["SSAOBlur"];
            BlurEffect.Parameters["depthTexture"].SetValue(DepthFrame);
            BlurEffect.Parameters["SSAOTexture"].SetValue(SSAOFrame);
            BlurEffect.Parameters["blurDirection"].SetValue(new Vector2(1.0f / Settings.xRes, 0));
            BlurEffect.Parameters["x"].SetValue(Settings.xRes);
            BlurEffect.Parameters["y"].SetValue(Settings.yRes);
            BlurEffect.CurrentTechnique.Passes[0].Apply();
            Quad.Render(Vector2.One * -1, Vector2.One);
            // Unbinding the target first lets its contents be read back by CloneRenderTarget.
            device.SetRenderTarget(null);

            SSAOBlurred = CloneRenderTarget(SSAOTargetBlur);
            
            device.SetRenderTarget(SSAOTargetBlur);
            BlurEffect.CurrentTechnique = BlurEffect.Techniques["SSAOBlur"];
            BlurEffect.Parameters["depthTexture"].SetValue(DepthFrame);
            BlurEffect.Parameters["SSAOTexture"].SetValue(SSAOBlurred);
            BlurEffect.Parameters["blurDirection"].SetValue(new Vector2(0, 1.0f / Settings.yRes));
            BlurEffect.Parameters["x"].SetValue(Settings.xRes);
            BlurEffect.Parameters["y"].SetValue(Settings.yRes);
            BlurEffect.CurrentTechnique.Passes[0].Apply();
            Quad.Render(Vector2.One * -1, Vector2.One);

            // Unbinding again sends later drawing to the back buffer and lets SSAOTargetBlur be
            // sampled as a texture.
            device.SetRenderTarget(null);
            SSAOBlurred.Dispose();
            // From here on, SSAOBlurred refers to SSAOTargetBlur itself, so its contents change
            // whenever DrawBlur runs again.
            SSAOBlurred = SSAOTargetBlur;
        }

        /// <summary>
        /// The image is drawn into whatever target is currently bound. Any Status value not listed
        /// in the switch draws nothing.
        /// </summary>
        public void DrawFinalPass(GameTime gameTime)
        {
            switch (Status)
            {
                // FlatComposition and ShadedComposition run identical code: the Merge technique
                // combines the blurred occlusion with SceneFrame.
                case SSAOStatus.FlatComposition:
                    FinalPassEffect.CurrentTechnique = FinalPassEffect.Techniques["Merge"];
                    FinalPassEffect.Parameters["SSAOTex"].SetValue(SSAOBlurred);
                    FinalPassEffect.Parameters["SceneTexture"].SetValue(SceneFrame);
                    FinalPassEffect.Parameters["x"].SetValue(Settings.xRes);
                    FinalPassEffect.Parameters["y"].SetValue(Settings.yRes);
                    FinalPassEffect.CurrentTechnique.Passes[0].Apply();
                    Quad.Render(Vector2.One * -1, Vector2.One);
                    break;

                case SSAOStatus.ShadedComposition:
                    FinalPassEffect.CurrentTechnique = FinalPassEffect.Techniques["Merge"];
                    FinalPassEffect.Parameters["SSAOTex"].SetValue(SSAOBlurred);
                    FinalPassEffect.Parameters["SceneTexture"].SetValue(SceneFrame);
                    FinalPassEffect.Parameters["x"].SetValue(Settings.xRes);
                    FinalPassEffect.Parameters["y"].SetValue(Settings.yRes);
                    FinalPassEffect.CurrentTechnique.Passes[0].Apply();
                    Quad.Render(Vector2.One * -1, Vector2.One);
                    break;

                case SSAOStatus.NormalsMap:
                    // The sprite cases use additive blending, so their output adds to what is
                    // already in the target. This case alone passes the point-wrap sampler.
                    sprite.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.PointWrap, null, null, null);
                    sprite.Draw(DepthFrame, new Rectangle(0, 0,
                    pp.BackBufferWidth, pp.BackBufferHeight), Color.White);
                    sprite.End();
                    break;

                case SSAOStatus.SSAOMap:
                    // Shows the unblurred occlusion straight from SSAOFrame.
                    sprite.Begin(SpriteSortMode.Immediate, BlendState.Additive);
                    sprite.Draw(SSAOFrame, new Rectangle(0, 0,
                    pp.BackBufferWidth, pp.BackBufferHeight), Color.White);
                    sprite.End();
                    break;

                case SSAOStatus.SSAOMapBlurred:
                    sprite.Begin(SpriteSortMode.Immediate, BlendState.Additive);
                    sprite.Draw(SSAOBlurred, new Rectangle(0, 0,
                    pp.BackBufferWidth, pp.BackBufferHeight), Color.White);
                    sprite.End();
                    break;

                // Shows the scene with no occlusion applied.
                case SSAOStatus.TextureOnly:
                    sprite.Begin(SpriteSortMode.Immediate, BlendState.Additive);
                    sprite.Draw(SceneFrame, new Rectangle(0, 0,
                    pp.BackBufferWidth, pp.BackBufferHeight), Color.White);
                    sprite.End();
                    break;
            }
        }
    }
}
