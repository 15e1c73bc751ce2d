/*
 * Keeps the list of leaves lying on the ground and sorts them into three instanced batches keyed
 * by colour. Leaves arrive through AddLeafIfPossible, expire through their own Update, and must
 * pass ValidateElementForDisplay before being split by Kind into the batches. Update does all of
 * this in one call. Alternatively, UpdateVertices prepares the filtered list and sets
 * _waitingForBufferUpdate, and UpdateBuffers later pushes that list to the batches and clears the
 * flag, so these two must alternate in that order. Drawing, updating and adding leaves do nothing
 * while Settings.AreLeavesOnGroundEnabled is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Graphics.Abstract;
using MideRo.Graphics.Leaf;
using MideRo.Logics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MideRo.Graphics.LeavesOnGround
{
    public class LeavesOnGroundSystem : IParticles2D, IDisposable
    {
        private readonly GraphicsDevice _device;
        private readonly Effect _bbEffect;
        private readonly List<Texture2D> _greenLeafTextures;
        private readonly List<Texture2D> _yellowLeafTextures;
        private readonly List<Texture2D> _brownLeafTextures;
        private readonly World.Level _level;
        private readonly Camera _camera;
        private Dictionary<LeafKinds, LeavesOnGroundInstanced> _leavesOnGroundInstanced;
        public List<LeavesOnGroundElement> Elements;
        /// <summary>
        /// Filtered snapshot handed from UpdateVertices to UpdateBuffers; null until UpdateVertices
        /// first runs.
        /// </summary>
        private List<LeavesOnGroundElement> _leavesOnGroundElementsToUpdate;

        private bool _waitingForBufferUpdate;
        public string GetName() => GetType().Name;

        public LeavesOnGroundSystem(World.Level level, Camera camera, List<Texture2D> greenLeafTextures, List<Texture2D> yellowLeafTextures, List<Texture2D> brownLeafTextures, Effect bbEffect ,  GraphicsDevice device)
        {
            _greenLeafTextures = greenLeafTextures;
            _yellowLeafTextures = yellowLeafTextures;
            _brownLeafTextures = brownLeafTextures;
            _level = level;
            _camera = camera;
            _device = device;
            _bbEffect = bbEffect;
            Elements = new List<LeavesOnGroundElement>(); 
            // Each batch is textured with index 7 of its colour's list, so every list needs at
            // least eight textures or the constructor throws.
            _leavesOnGroundInstanced = new Dictionary<LeafKinds, LeavesOnGroundInstanced>()
            {
                { LeafKinds.Brown, new LeavesOnGroundInstanced(_bbEffect, _device, _brownLeafTextures[7]) },
                { LeafKinds.Green, new LeavesOnGroundInstanced(_bbEffect, _device, _greenLeafTextures[7]) },
                { LeafKinds.Yellow, new LeavesOnGroundInstanced(_bbEffect, _device, _yellowLeafTextures[7]) }
            };
        }
        
        /// <summary>
        /// Disposes only the three batches; the textures, effect and device passed in are left to
        /// their owner.
        /// </summary>
        public void Dispose()
        {
            foreach (var lify in _leavesOnGroundInstanced)
            {
                lify.Value.Dispose();
            }
        }

        public void Draw(GameTime gameTime)
        {
            if (Settings.AreLeavesOnGroundEnabled)
            {
                foreach (var leafGrid in _leavesOnGroundInstanced)
                {
                    leafGrid.Value.Draw(gameTime, _camera, _level);
                }
            }
        }

        public void Update(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {

            if (Settings.AreLeavesOnGroundEnabled)
            {
                foreach (var element in Elements)
                {
                    element.Update();
                }
                // Expired leaves are dropped by building a new list, which also replaces the
                // reference held in the public Elements field.
                Elements = Elements.Where(s => s.IsActive).ToList(); 
                var elementsToUpdate = Elements.Where(s => ValidateElementForDisplay(s, player)).ToList();
                 
                foreach (var leavesOnGroundInstanced in _leavesOnGroundInstanced)
                {
                    // Colours with no visible leaves get an empty list here, as in
                    // UpdateBuffers.
                    leavesOnGroundInstanced.Value.UpdateFromElements(elementsToUpdate.Where(s => s.Kind == leavesOnGroundInstanced.Key).ToList());
                }
            }
         }

        /// <summary>
        /// A leaf is shown only if its X exceeds the camera's X by more than 1. It must then also
        /// pass a sector check: either the player has no current sector, or one of that sector's
        /// visible rectangles contains (X, -Z). A leaf at Z = 3 is therefore tested at -3.
        /// </summary>
        private bool ValidateElementForDisplay(LeavesOnGroundElement s, Player.Player player)
        {
            if (s.Position.X > _camera.CameraPosition.X + 1)
            {
                return !player.CurrentSectorId.HasValue || player.CurrentSector.VisibleRectangles.Any(v => v.Contains(s.Position.X, -s.Position.Z));
            }
            return false;
        }

        public void UpdateVertices(Player.Player player, GameTime gameTime, GameLogic gameLogic)
        {
            // While a snapshot waits for UpdateBuffers, further calls are skipped so that it is
            // not replaced before being pushed.
            if (!_waitingForBufferUpdate && Settings.AreLeavesOnGroundEnabled)
            {
                foreach (var element in Elements)
                {
                    element.Update();
                }
                Elements = Elements.Where(s => s.IsActive).ToList();
                var elementsToUpdate = Elements.Where(s => ValidateElementForDisplay(s, player)).ToList();
                _leavesOnGroundElementsToUpdate = elementsToUpdate;
                _waitingForBufferUpdate = true;
            }
         }

        public void UpdateBuffers(GameTime gameTime, GameLogic gameLogic)
        {
            if (_leavesOnGroundElementsToUpdate != null && _waitingForBufferUpdate && Settings.AreLeavesOnGroundEnabled)
            { 
                foreach (var leavesOnGroundInstanced in _leavesOnGroundInstanced)
                {
                    // A colour with no visible leaves gets an empty list, so its batch is emptied.
                    var elements = _leavesOnGroundElementsToUpdate.Where(s => s.Kind == leavesOnGroundInstanced.Key);
                    if (elements != null)
                    {
                        leavesOnGroundInstanced.Value.UpdateFromElements(elements.ToList());
                    }
                }
                // Clearing the flag lets the next UpdateVertices prepare a new snapshot.
                _waitingForBufferUpdate = false; 
            }
        }
          

        internal void AddLeafIfPossible(Vector3 position, float averageY, LeafKinds kind, Guid guid)
        {
            if (Settings.AreLeavesOnGroundEnabled)
            {
                // && binds tighter than ||, so the new leaf is rejected in two cases: an existing
                // leaf of the same kind is close, or any leaf already carries this guid, whatever
                // its kind or distance.
                if (!Elements.Any(e => e.IsCloseTo(position) && e.Kind == kind || e.Guid == guid))
                {
                    // Height comes from averageY rather than position.Y; the closeness test
                    // ignores Y in any case.
                    Elements.Add(new LeavesOnGroundElement(new Vector3(position.X, averageY, position.Z), kind, guid));
                }
            } 
        }
    }
}
