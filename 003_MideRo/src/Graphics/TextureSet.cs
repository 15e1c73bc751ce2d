/*
 * Wraps a diffuse texture and an optional normal map loaded through a ContentManager, together
 * with specular and reflection strengths. The constructor picks the diffuse path from platform and
 * quality settings and can load the normal map straight away. Otherwise FillNormalMapForFloor or
 * FillNormalMapForDoodad load it later, with IsNormalMapLoaded limiting each to one attempt. A
 * missing normal asset leaves NormalMap null rather than throwing.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using MideRo.Logics;
using MideRo.Others;

namespace MideRo.Graphics
{
    /// <summary>
    /// Represents one pair of textures, diffuse and normal map.
    /// </summary> 
    public class TextureSet
    {
        public Texture2D Diffuse;
        public Texture2D NormalMap;
        public ContentManager Content { get; set; }
        public string Name;//also this is path to texture
        public float SpecularPower { get => _specularPower; private set => _specularPower = value; }
        public float ReflectionPower { get => _reflectionPower; private set => _reflectionPower = value; }
        private float _specularPower = 0.85f;
        private float _reflectionPower = 2.0f;
        /// <summary>
        /// True means a load was attempted, even if it failed and NormalMap stayed null.
        /// </summary>
        public bool IsNormalMapLoaded = false;

        /// <summary>
        /// Leaves every texture, Content and Name null.
        /// </summary>
        public TextureSet()
        {
        }

        /// <summary>
        /// A null path sets only Content. The diffuse folder starts as "Textures/" and becomes
        /// "Textures/HQ/" when not on a phone and the asset exists there. In hi-res mode, paths
        /// listed in AndroidHiresTextures then use a "Hires" subfolder of the chosen folder, for
        /// example "Textures/HQ/Hires/" + path.
        /// </summary>
        public TextureSet(GraphicsDevice device, string path, ContentManager content, bool isFullLoad)
        {
            
                this.Content = content;
                if (path != null)
                {
                    this.Name = path;
                    string pathTex = $"Textures{Path.DirectorySeparatorChar}";
                    

                    if (!Settings.IsPhone)
                    {
                        var pathForTest = Path.Combine(pathTex, $@"HQ{Path.DirectorySeparatorChar}" + path);
                        if (LibraryOthers.ContentFileExists(Content, Path.Combine(pathTex, $@"HQ{Path.DirectorySeparatorChar}"), path))
                        {
                            pathTex = Path.Combine(pathTex, $@"HQ{Path.DirectorySeparatorChar}");
                        }
                    }

                    string textureFilePath = Path.Combine(pathTex, path);

                    if (Settings.IsHiresModeEnabled) 
                    {
                        if (PersistedBetweenLevels.Instance.AndroidHiresTextures.Contains(path))
                        {
                            textureFilePath = Path.Combine($"{pathTex}Hires{Path.DirectorySeparatorChar}", path);
                        }
                    }
                
                    this.Diffuse = content.Load<Texture2D>(textureFilePath);
                    // The normal map is read from "Textures/" + path + "_NORM" whatever folder the
                    // diffuse came from, and only when bump mapping is on and isFullLoad is true.
                    // With bump mapping off, the flag keeps its default of false.
                    if (Settings.BumpMappingEnabled)
                    {
                        IsNormalMapLoaded = false;
                        if (isFullLoad)
                        {
                            try
                            {
                                this.NormalMap = content.Load<Texture2D>($"Textures{Path.DirectorySeparatorChar}" + path + "_NORM");
                            }
                            catch (ContentLoadException)
                            {
                                NormalMap = null;
                            }
                            // The flag is set even after a failed load, so the lazy Fill methods
                            // will not retry.
                            IsNormalMapLoaded = true;
                        }
                    }
                }
        }

        /// <summary>
        /// Returns a width × height texture of random RGB texels, each with full alpha.
        /// </summary>
        public Texture2D CreateRandomTexture(GraphicsDevice device, int width, int height)
        {
            Texture2D tex = new Texture2D(device, width, height);
            Color[] colors = new Color[width * height];
            System.Random rnd = new System.Random();
            for (int i = 0; i < colors.Count(); i++)
                colors[i] = new Color(rnd.Next(256), rnd.Next(256), rnd.Next(256));
            tex.SetData(colors);
            return tex;
        }

        /// <summary>
        /// Loads "Textures\" + Name + "_NORM" once. On success, it applies the specular and
        /// reflection values found for Name, if any; on a missing asset, it leaves those values
        /// unchanged.
        /// </summary>
        public void FillNormalMapForFloor()
        {
            if (!IsNormalMapLoaded)
            {
                try
                {
                    this.NormalMap = Content.Load<Texture2D>(@"Textures\" + Name + "_NORM");
                    TextureParamsHelper texHelper = LibraryOthers.GetTextureSpecularReflection(Name, PersistedBetweenLevels.Instance.TextureParamsHelpersRepository);
                    if (texHelper != null)
                        SetSpecularReflectionPower(texHelper);
                }
                catch (ContentLoadException ex)
                {
                    NormalMap = null;
                }
                IsNormalMapLoaded = true;
            }
        }

        /// <summary>
        /// Same as FillNormalMapForFloor, but it looks under "Models\Doodads\" + dood + "\" for the
        /// normal map.
        /// </summary>
        public void FillNormalMapForDoodad(string dood)
        {
            if (!IsNormalMapLoaded)
            {
                try
                {
                    this.NormalMap = Content.Load<Texture2D>(@"Models\Doodads\" + dood + @"\" + Name + "_NORM");
                    TextureParamsHelper texHelper = LibraryOthers.GetTextureSpecularReflection(Name, PersistedBetweenLevels.Instance.TextureParamsHelpersRepository);
                    if (texHelper != null)
                        SetSpecularReflectionPower(texHelper);
                }
                catch (ContentLoadException ex)
                {
                    NormalMap = null;
                }
                IsNormalMapLoaded = true;
            }
        }

        /// <summary>
        /// Because both setters are private, this method is the only way for outside code to change
        /// these strengths.
        /// </summary>
        public void SetSpecularReflectionPower(TextureParamsHelper texHelper)
        {
            this.SpecularPower = texHelper.SpecularPower;
            this.ReflectionPower = texHelper.ReflectionPower;
        }
    }
}
