/*
 * Applies a filmic tone-mapping pass to a scene texture by filling the parameters of a supplied
 * effect and drawing one full-screen quad. The constructor stores the lookup table, effect, sprite
 * batch and device, and builds a small black texture. Render first derives the half-pixel offset
 * and the lookup-table scale and offset into static fields, then RenderScreenPlane reads them
 * together with the curve properties and the fixed flags. The static fields are shared by every
 * instance and are rewritten on each Render call.
 */
using System;
using MideRo.Logics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace MideRo.Graphics.PostProcessing
{
    public class Uncharted2ToneMapping
    {
        private Effect _uncharted2ToneMappingEffect;
        private RenderTarget2D _renderTarget2D;
        private SpriteBatch _spriteBatch;
        private GraphicsDevice _device;

        private Texture2D _blackTexture;

        private VertexBuffer _spRectangularFullScreenVertexBuffer;

        /// <summary>
        /// Static, so all instances share these values. Exposure and the blend amount keep their
        /// initial values here, while the other three are recomputed per Render.
        /// </summary>
        private static float _spLensExposure = -0.5f;
        private static float _spLookupTableScale;
        private static float _spLookupTableOffset;
        private static float _spLerpOriginalColorAmount = 1.00f;
        /// <summary>
        /// Set in Render from the scene size. Integer division halves the size first, so a width of
        /// 1281 behaves like 1280.
        /// </summary>
        private static Vector2 _spHalfPixel;

        /// <summary>
        /// Each curve default is raised to the power 1/2.2, so the stored value is gamma-encoded.
        /// For example, 0.22 becomes about 0.503 and 11.2 becomes about 3.0. The 2.2 literal is a
        /// double, so 1/2.2 is not integer division.
        /// </summary>
        private float _uncharted2ShoulderStrength = (float) Math.Pow(0.22, 1/2.2);
        private float _uncharted2LinearStrength = (float) Math.Pow(0.3, 1/2.2);
        private float _uncharted2LinearAngle = (float) Math.Pow(0.1, 1/2.2);
        private float _uncharted2ToeStrength = (float) Math.Pow(0.2, 1/2.2);
        private float _uncharted2ToeNumerator = (float) Math.Pow(0.01, 1/2.2);
        private float _uncharted2ToeDenominator = (float) Math.Pow(0.3, 1/2.2);
        private float _uncharted2LinearWhite = (float) Math.Pow(11.2, 1/2.2);

        public float Uncharted2ShoulderStrength
        {
            get { return _uncharted2ShoulderStrength; }
            // The setter stores the value and then clamps negatives to zero, so -0.3 reads back as
            // 0. There is no upper bound, and every curve property below follows the same pattern.
            set
            {
                _uncharted2ShoulderStrength = value;
                if (_uncharted2ShoulderStrength < 0f)
                {
                    _uncharted2ShoulderStrength = 0f;
                }
            }
        }

        /// <summary>
        /// Compile-time switches that RenderScreenPlane passes to the effect on every draw. Of
        /// these, only the single-LUT colour correction is on.
        /// </summary>
        private const bool _spAdjustLevelEnabled = false;
        private const bool _spAdjustLevelsIndividualChannelsEnabled = false;
        private const bool _spColorCorrectOneLutEnabled = true;
        private const bool _spColorCorrectTwoLutEnabled = false;
        private const bool _spFilmGrainEnabled = false;

        private LookupTable _firstLookupTable;

        public float Uncharted2LinearStrength
        {
            get { return _uncharted2LinearStrength; }
            set
            {
                _uncharted2LinearStrength = value;
                if (_uncharted2LinearStrength < 0f)
                {
                    _uncharted2LinearStrength = 0f;
                }
            }
        }

        public float Uncharted2LinearAngle
        {
            get { return _uncharted2LinearAngle; }
            set
            {
                _uncharted2LinearAngle = value;
                if (_uncharted2LinearAngle < 0f)
                {
                    _uncharted2LinearAngle = 0f;
                }
            }
        }

        public float Uncharted2ToeStrength
        {
            get { return _uncharted2ToeStrength; }
            set
            {
                _uncharted2ToeStrength = value;
                if (_uncharted2ToeStrength < 0f)
                {
                    _uncharted2ToeStrength = 0f;
                }
            }
        }

        public float Uncharted2ToeNumerator
        {
            get { return _uncharted2ToeNumerator; }
            set
            {
                _uncharted2ToeNumerator = value;
                if (_uncharted2ToeNumerator < 0f)
                {
                    _uncharted2ToeNumerator = 0f;
                }
            }
        }

        public float Uncharted2ToeDenominator
        {
            get { return _uncharted2ToeDenominator; }
            set
            {
                _uncharted2ToeDenominator = value;
                if (_uncharted2ToeDenominator < 0f)
                {
                    _uncharted2ToeDenominator = 0f;
                }
            }
        }

        public float Uncharted2LinearWhite
        {
            get { return _uncharted2LinearWhite; }
            set
            {
                _uncharted2LinearWhite = value;
                if (_uncharted2LinearWhite < 0f)
                {
                    _uncharted2LinearWhite = 0f;
                }
            }
        }

        /// <summary>
        /// The caller keeps ownership of the lookup table, effect and device; this class only holds
        /// references. A render target sized from Settings and a black texture are created here.
        /// </summary>
        public Uncharted2ToneMapping(LookupTable firstLookupTable, Effect uncharted2ToneMappingEffect,
            SpriteBatch spriteBatch, GraphicsDevice device)
        {
            _firstLookupTable = firstLookupTable;
            _uncharted2ToneMappingEffect = uncharted2ToneMappingEffect;
            _spriteBatch = spriteBatch;
            _device = device;
            _renderTarget2D = new RenderTarget2D(device, Settings.xRes, Settings.yRes);

            // Sixteen entries match the 4x4 texture's pixel count, which SetData expects. The
            // texture is later bound as the lens flare input.
            var darkVector2d = new Color[16];
            for (var i = 0; i < 16; i++)
            {
                darkVector2d[i] = Color.Black;
            }

            _blackTexture = new Texture2D(device, 4, 4);
            _blackTexture.SetData(darkVector2d);
        }

        /// <summary>
        /// Must run before RenderScreenPlane, because that method reads the static values computed
        /// here.
        /// </summary>
        public void Render(Texture2D sceneTexture)
        {
            // For a 1280x720 scene this gives (-0.5/640, 0.5/360), about (-0.00078, 0.00139). The
            // x offset is negative and the y offset positive.
            _spHalfPixel = new Vector2(-0.5f/(sceneTexture.Width/2),
                0.5f/(sceneTexture.Height/2));

            // These values map a 0..1 colour onto texel centres. For a size of 16, scale is 15/16
            // = 0.9375 and offset is 1/32 = 0.03125. So 0 maps to 0.03125 and 1 maps to 0.96875,
            // half a texel in from each edge.
            _spLookupTableScale = (_firstLookupTable.Size - 1f)/_firstLookupTable.Size;
            _spLookupTableOffset = 1f/(2.0f*_firstLookupTable.Size);

            RenderScreenPlane(sceneTexture);
        }

        /// <summary>
        /// Pushes all values into the effect, commits the first pass, and then draws the quad. It
        /// draws into whatever render target is currently set on the device.
        /// </summary>
        private void RenderScreenPlane(Texture2D sceneTexture)
        {
            _uncharted2ToneMappingEffect.CurrentTechnique =
                _uncharted2ToneMappingEffect.Techniques["PostProcessingFilmicUncharted2"];
            _uncharted2ToneMappingEffect.Parameters["halfPixel"].SetValue(_spHalfPixel);
        
            _uncharted2ToneMappingEffect.Parameters["lensExposure"].SetValue(_spLensExposure);
            _uncharted2ToneMappingEffect.Parameters["adjustLevelsEnabled"].SetValue(_spAdjustLevelEnabled);
            _uncharted2ToneMappingEffect.Parameters["adjustLevelsIndividualChannelsEnabled"].SetValue(
                _spAdjustLevelsIndividualChannelsEnabled);
            // Auto exposure is always off, so only the fixed lensExposure value applies.
            _uncharted2ToneMappingEffect.Parameters["autoExposure"].SetValue(false);
        
            _uncharted2ToneMappingEffect.Parameters["colorCorrectOneLutEnabled"]
                .SetValue(_spColorCorrectOneLutEnabled);
            _uncharted2ToneMappingEffect.Parameters["colorCorrectTwoLutEnabled"]
                .SetValue(_spColorCorrectTwoLutEnabled);
            _uncharted2ToneMappingEffect.Parameters["lerpOriginalColorAmount"]
                .SetValue(_spLerpOriginalColorAmount);
        
            _uncharted2ToneMappingEffect.Parameters["scale"].SetValue(_spLookupTableScale);
            _uncharted2ToneMappingEffect.Parameters["offset"].SetValue(_spLookupTableOffset);
        
            _uncharted2ToneMappingEffect.Parameters["shoulderStrength"].SetValue(_uncharted2ShoulderStrength);
            _uncharted2ToneMappingEffect.Parameters["linearStrength"].SetValue(_uncharted2LinearStrength);
            _uncharted2ToneMappingEffect.Parameters["linearAngle"].SetValue(_uncharted2LinearAngle);
            _uncharted2ToneMappingEffect.Parameters["toeStrength"].SetValue(_uncharted2ToeStrength);
            _uncharted2ToneMappingEffect.Parameters["toeNumerator"].SetValue(_uncharted2ToeNumerator);
            _uncharted2ToneMappingEffect.Parameters["toeDenominator"].SetValue(_uncharted2ToeDenominator);
            _uncharted2ToneMappingEffect.Parameters["linearWhite"].SetValue(_uncharted2LinearWhite);
            // Contrast is read from PersistedBetweenLevels on each draw, so a change takes effect
            // on the next frame.
            _uncharted2ToneMappingEffect.Parameters["contrast"].SetValue(PersistedBetweenLevels.Contrast);
            _uncharted2ToneMappingEffect.Parameters["lensFlareTexture"].SetValue(_blackTexture);
            _uncharted2ToneMappingEffect.Parameters["sceneTexture"].SetValue(sceneTexture);
            _uncharted2ToneMappingEffect.Parameters["firstlookupTableTexture"].SetValue(_firstLookupTable.Resource);
            // Apply commits the parameter values to the device. Every SetValue above must come
            // before it for this draw to use them.
            _uncharted2ToneMappingEffect.CurrentTechnique.Passes[0].Apply();
            
            // A buffer created on a device that has since been disposed is released and nulled.
            // The block below then rebuilds it on the current _device.
            if (_spRectangularFullScreenVertexBuffer != null &&
                _spRectangularFullScreenVertexBuffer.GraphicsDevice.IsDisposed)
            {
                _spRectangularFullScreenVertexBuffer.Dispose();
                _spRectangularFullScreenVertexBuffer = null;
            }

            if (_spRectangularFullScreenVertexBuffer == null)
            {
                // The four corners are in clip space at z = 1, ordered bottom-left, top-left,
                // bottom-right, top-right for a triangle strip. The v coordinate is flipped, so
                // the top of the screen samples v = 0.
                VertexPositionTexture[] array =
                {
                    new VertexPositionTexture(new Vector3(-1f, -1f, 1f), new Vector2(0f, 1f)),
                    new VertexPositionTexture(new Vector3(-1f, 1f, 1f), new Vector2(0f, 0f)),
                    new VertexPositionTexture(new Vector3(1f, -1f, 1f), new Vector2(1f, 1f)),
                    new VertexPositionTexture(new Vector3(1f, 1f, 1f), new Vector2(1f, 0f))
                };

                // The buffer is built once and reused across frames until the device check above
                // drops it. WriteOnly suits it because it is filled only once.
                _spRectangularFullScreenVertexBuffer =
                    new VertexBuffer(_device, typeof(VertexPositionTexture), array.Length, BufferUsage.WriteOnly);
                _spRectangularFullScreenVertexBuffer.SetData(array);
            }

            _device.SetVertexBuffer(_spRectangularFullScreenVertexBuffer);
            // Two triangles from the four-vertex strip cover the whole screen, starting at vertex
            // 0.
            _device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }
    }
}
