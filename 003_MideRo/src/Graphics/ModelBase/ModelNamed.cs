/*
 * Caches, for each effect of an assigned XNA Model, the effect parameters and techniques that
 * rendering code sets, plus the model's absolute bone transforms. Assigning a non-null Model fills
 * every parameter array and the technique dictionaries through SetEffectParameters, then refreshes
 * ModelTransforms, so those arrays only exist after a model has been assigned. All arrays share
 * one index: effects are numbered in mesh order, then effect order within each mesh, so slot i of
 * every list refers to the same effect. Textures, billboard data and the name are plain members
 * that callers fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.ModelBase
{
    /// <summary>
    /// This class is able to set it's own properties through linq in its own repository (Structure: ModelNamed)
    /// </summary>
    public class ModelNamed
    {
        /// <summary>
        /// Each of these lists holds one entry per effect slot, indexed as in SetEffectParameters;
        /// an entry is whatever that effect's parameter collection returned for the shader name
        /// used there.
        /// </summary>
        public EffectParameter[] ViewParameterList;
        public EffectParameter[] WorldParameterList;
        public EffectParameter[] ProjectionParameterList;
        public EffectParameter[] ForceRedParameterList;
        public EffectParameter[] FogColorParameterList;
        public EffectParameter[] FogNearParameterList;
        public EffectParameter[] FogFarParameterList;
        public EffectParameter[] TransparencyParameterList;
        public EffectParameter[] TextureParameterList;
        public EffectParameter[] WorldViewProjectionParameterList;
        public EffectParameter[] EyeVectorParameterList;
        public EffectParameter[] LightsWorldViewProjectionParameterList;
        public EffectParameter[] ShadowMapParameterList;
        public EffectParameter[] LightDirectionParameterList;
        public EffectParameter[] ClipPlane0ParameterList;
        public EffectParameter[] ClippingParameterList;

        /// <summary>
        /// One dictionary per effect slot, mapping each Technique enum member to the effect
        /// technique looked up under that member's name.
        /// </summary>
        public Dictionary<Technique, EffectTechnique>[] EffectTechniques;


        // Backing store for Model
        private Model _model;

        // Array holding all the bone transforms for the model
        public Matrix[] ModelTransforms;

        // List of textures to apply to model
        public List<TextureSet> Textures;

        // BillBoard texture
        public Texture2D BillBoard;

        // Using this object, assign a regular Model object
        public Model Model
        {
            get { return _model; }
            set
            {
                _model = value;
                // Assigning null only clears the backing field; the parameter arrays and
                // ModelTransforms from the previous model stay in place.
                if (_model != null)
                {
                    SetEffectParameters();

                    // One matrix per bone, each already combined with its parents' transforms, so
                    // meshes can be placed without walking the bone hierarchy at draw time.
                    ModelTransforms = new Matrix[_model.Bones.Count];
                    _model.CopyAbsoluteBoneTransformsTo(ModelTransforms);
                }
            }
        }

        public string ModelName { get; set; }

        public float BillBoardScale { get; set; }

        public bool BillBoardIgnoreRotation { get; set; }

        private void SetEffectParameters()
        {
            // Sized for the worst case of every mesh having as many effects as the largest one;
            // e.g. three meshes with 1, 2 and 1 effects give 2 * 3 = 6 slots, of which slots 0 to
            // 3 are filled and 4 and 5 stay null. Max throws on a model with no meshes.
            int arraySize = _model.Meshes.Max(m => m.Effects.Count) * _model.Meshes.Count;

            ViewParameterList = new EffectParameter[arraySize];
            WorldParameterList = new EffectParameter[arraySize];
            ProjectionParameterList = new EffectParameter[arraySize];
            ForceRedParameterList = new EffectParameter[arraySize];
            FogColorParameterList = new EffectParameter[arraySize];
            FogNearParameterList = new EffectParameter[arraySize];
            FogFarParameterList = new EffectParameter[arraySize];
            TransparencyParameterList = new EffectParameter[arraySize];
            TextureParameterList = new EffectParameter[arraySize];
            WorldViewProjectionParameterList = new EffectParameter[arraySize];
            EyeVectorParameterList = new EffectParameter[arraySize];
            LightsWorldViewProjectionParameterList = new EffectParameter[arraySize];
            ShadowMapParameterList = new EffectParameter[arraySize];
            LightDirectionParameterList = new EffectParameter[arraySize];
            ClipPlane0ParameterList = new EffectParameter[arraySize];
            ClippingParameterList = new EffectParameter[arraySize];

            EffectTechniques = new Dictionary<Technique, EffectTechnique>[arraySize];

            // i runs across all meshes without resetting, so effects are packed consecutively
            // rather than placed at mesh index times the largest effect count.
            int i = 0;
            foreach( ModelMesh mesh in _model.Meshes )
			{
				foreach( Effect currentEffect in mesh.Effects )
				{
                    ViewParameterList[i] = currentEffect.Parameters[ "xView" ];
                    WorldParameterList[i] = currentEffect.Parameters[ "xWorld" ];
                    ProjectionParameterList[i] = currentEffect.Parameters[ "xProjection" ];
                    ForceRedParameterList[i] = currentEffect.Parameters[ "forceRed" ];
                    FogColorParameterList[i] = currentEffect.Parameters[ "FogColor" ];
                    FogNearParameterList[i] = currentEffect.Parameters[ "FogNear" ];
                    FogFarParameterList[i] = currentEffect.Parameters[ "FogFar" ];
                    TransparencyParameterList[i] = currentEffect.Parameters[ "transparency" ];
                    TextureParameterList[i] = currentEffect.Parameters[ "xTexture" ];
                    WorldViewProjectionParameterList[i] = currentEffect.Parameters[ "WorldViewProjection" ];
                    EyeVectorParameterList[i] = currentEffect.Parameters[ "vecEye" ];
                    LightsWorldViewProjectionParameterList[i] = currentEffect.Parameters[ "xLightsWorldViewProjection" ];
                    ShadowMapParameterList[i] = currentEffect.Parameters[ "xShadowMap" ];
                    LightDirectionParameterList[i] = currentEffect.Parameters[ "xLightDirection" ];
                    ClipPlane0ParameterList[i] = currentEffect.Parameters["ClipPlane0"];
                    ClippingParameterList[i] = currentEffect.Parameters["Clipping"];

                    EffectTechniques[i] = new Dictionary<Technique, EffectTechnique>();
                    // Every declared Technique member is looked up by its name on this effect, so
                    // the shader's technique names have to match the enum's member names.
                    foreach (Technique technique in (Technique[])Enum.GetValues(typeof(Technique)))
                    {
                        EffectTechniques[i].Add(technique, currentEffect.Techniques[technique.ToString()]);
                    }

                    i++;
				}
			}
        }
    }
}
