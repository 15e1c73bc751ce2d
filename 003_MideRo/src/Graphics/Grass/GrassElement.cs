/*
 * Builds one billboard for a grass field. The constructor picks a kind (flower, dry grass or
 * grass) and a texture index at random, then fills four vertices at the element's position.
 * SetTexture must run afterwards with the three texture lists, because it turns Kind and
 * BillboardIndex into the Texture reference, and Texture stays unset until then.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using MideRo.Graphics.Abstract;

namespace MideRo.Graphics.Grass {
    public class GrassElement : IParticlesElement {
        private const int BillboardVerticesCount = 4;
        public Vector3 Position { get; set; }

        public int TileIndex { get; set; }

        public GrassKinds Kind { get; set; }

        public int BillboardIndex { get; private set; }

        public VertexPositionTexture[] BillboardVertices { get; set; }
        public Texture2D Texture { get; private set; }

        /// <summary>
        /// The three texture counts must match the lengths of the lists later passed to SetTexture,
        /// because BillboardIndex is drawn from these counts and used to index those lists.
        /// </summary>
        public GrassElement(Vector3 position, int tileIndex, Random rand, bool isGrassPreferred, bool dryGrassNeeded, int grassTexCount, int dryGrassTexCount, int flowersTexCount) {
            Position = position;
            TileIndex = tileIndex;

            // With isGrassPreferred the element is never a flower; otherwise the flower roll below
            // runs first.
            if (isGrassPreferred) {
                if (dryGrassNeeded) {
                    Kind = GrassKinds.DryGrass;
                    // Next(0, 2n) yields 0..2n-1. Values 0..n (n+1 of them) all map to texture 0
                    // and the rest map to 1..n-1, so texture 0 is favoured. With n = 4, the values
                    // 0..4 give 0 (5 of 8 outcomes) and 5, 6, 7 give 1, 2, 3.
                    var index = rand.Next(0, dryGrassTexCount * 2);
                    if (index <= dryGrassTexCount) {
                        BillboardIndex = 0;
                    } else {
                        BillboardIndex = index - dryGrassTexCount;
                    }
                } else {
                    Kind = GrassKinds.Grass;

                    var index = rand.Next(0, grassTexCount * 2);

                    if (index <= grassTexCount) {
                        BillboardIndex = 0;
                    } else {
                        BillboardIndex = index - grassTexCount;
                    }
                }
            } else {
                // Next(0, 10) yields 0..9, so only 0 and 1 make a flower, a 2 in 10 chance; flower
                // textures are then picked evenly.
                if (rand.Next(0, 10) <= 1) {
                    Kind = GrassKinds.Flower;
                    var index = rand.Next(0, flowersTexCount);
                    BillboardIndex = index;
                } else {
                    if (dryGrassNeeded) {
                        Kind = GrassKinds.DryGrass;
                        var index = rand.Next(0, dryGrassTexCount * 2);
                        if (index <= dryGrassTexCount) {
                            BillboardIndex = 0;
                        } else {
                            BillboardIndex = index - dryGrassTexCount;
                        }
                    } else {
                        Kind = GrassKinds.Grass;
                        var index = rand.Next(0, grassTexCount * 2);

                        if (index <= grassTexCount) {
                            BillboardIndex = 0;
                        } else {
                            BillboardIndex = index - grassTexCount;
                        }
                    }
                }
            }

            // All four vertices share Position and differ only in texture coordinates, which cover
            // the four corners of the texture; no corner offset is set here.
            BillboardVertices = new VertexPositionTexture[BillboardVerticesCount];
            BillboardVertices[0] = new VertexPositionTexture(Position, Vector2.Zero);
            BillboardVertices[1] = new VertexPositionTexture(Position, Vector2.One);
            BillboardVertices[2] = new VertexPositionTexture(Position, Vector2.UnitX);
            BillboardVertices[3] = new VertexPositionTexture(Position, Vector2.UnitY);
        }

        /// <summary>
        /// Picks the texture from the list that matches Kind, at BillboardIndex; a kind matching
        /// none of the three leaves Texture unchanged.
        /// </summary>
        public void SetTexture(System.Collections.Generic.List<Texture2D> dryGrassTextures, System.Collections.Generic.List<Texture2D> grassTextures, System.Collections.Generic.List<Texture2D> flowerTextures) {
            if (Kind == GrassKinds.DryGrass) {
                Texture = dryGrassTextures[BillboardIndex];
                return;
            }
            if (Kind == GrassKinds.Grass) {
                Texture = grassTextures[BillboardIndex];
                return;
            }
            if (Kind == GrassKinds.Flower) {
                Texture = flowerTextures[BillboardIndex];
            }
        }
    }
}
