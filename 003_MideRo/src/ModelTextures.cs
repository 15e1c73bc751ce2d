/*
 * Holds an XNA Model together with its list of texture sets.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using MideRo.Graphics;

public class ModelTextures
{
    public Model Model;

    /// <summary>
    /// Starts null until assigned, since nothing here initializes it.
    /// </summary>
    public List <TextureSet> Textures;
}
