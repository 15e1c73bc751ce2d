/*
 * Drives a fixed flock of five birds around the centre point of the player's current sector. When
 * the sector gains such a centre, Update spawns every bird on a fresh path and then updates the
 * birds each frame. Leaving such a sector makes the system inactive, so Draw skips the whole
 * flock, and entering one again respawns it.
 */
using System;
using System.Linq;
using MideRo.Graphics.ModelBase;
using Microsoft.Xna.Framework;
using MideRo.World;
using MideRo.Player;
using MideRo.Logics;
using System.Collections.Generic;

namespace MideRo.Graphics.Crows
{
	public class CrowSystem
	{
        private Random _random;

        private bool _isSystemActive;

        public CrowSystem(BasicModel crowModel, BasicModel birdModel)
        {
            this._random = new Random();
            this._crowModel = crowModel;
            this._birdModel = birdModel;

            this._crows = new List<CrowSingle>();
            // Even indices use the crow model and odd ones the bird model, so three birds share
            // one model object and two share the other.
            for (var i = 0; i < CrowNumber; i++)
            {
                if (i % 2 == 0)
                {
                    this._crows.Add(new CrowSingle(this._crowModel, this._random, i));
                }
                else
                {
                    this._crows.Add(new CrowSingle(this._birdModel, this._random, i));
                }
            }
        }

        public void Update(GameTime gameTime, Player.Player player)
        {
            if (player.CurrentSector != null && player.CurrentSector.CrowCenterMovementPosition.HasValue)
            {
                if (!this._isSystemActive)
                {
                    // Spawning happens only on the change from inactive to active, not on every
                    // frame.
                    SpawnCrows(player.CurrentSector.CrowCenterMovementPosition.Value);
                }

                this._isSystemActive = true;
                foreach (var crow in this._crows)
                {
                    crow.Update(gameTime);
                }
            }
            else
            {
                this._isSystemActive = false;
            }

        }

        private void SpawnCrows(Vector3 value)
        {
            // Copies the repository so that removing used paths leaves the shared list intact, and
            // each bird gets a different random path. The repository needs at least one path; with
            // fewer paths than birds, for example three, only birds 0 to 2 respawn.
            var availableCrows = new List<List<Vector3>>(PersistedBetweenLevels.Instance.CrowMovementRepository);
            foreach (var crow in this._crows)
            {
                var path = this._random.Next(0, availableCrows.Count);
                crow.Spawn(value, availableCrows[path], 6000);
                availableCrows.RemoveAt(path);

                if (!availableCrows.Any())
                {
                    return;
                }
            }
        }

        private const int CrowNumber = 5;

        private List<CrowSingle> _crows;
        private BasicModel _crowModel;
        private BasicModel _birdModel;

        public void Draw(Camera cam, World.Level lev, float ambientPower, Technique technique, Plane? plane)
        {
            if (this._isSystemActive)
            {
                foreach (var crow in this._crows)
                {
                    crow.DrawModel(cam, lev, ambientPower, technique, plane);
                }
            }
        }
    }
}
