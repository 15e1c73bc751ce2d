/*
 * Manages game sound. Initialize loads the full sound mapping and the basic sounds.
 * LoadSoundsForLevel loads the sounds whose model names appear in a level, attaches them to
 * doodads and picks a per-level script. Each frame, UpdateAll starts idle and crush sounds for the
 * given doodads, then Update disposes stopped instances, refreshes 3D positioning and distance
 * volume, and runs the level script. Every started sound is tracked in ActiveSounds with its
 * emitter, which is how IsPlayed prevents duplicates. SoundsDictionary holds only loaded sounds.
 */
namespace MideRo.Audio;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using System;
using System.Collections.Generic;
using System.Linq;
using MideRo.Player;
using MideRo.World;
using MideRo;
using MideRo.Graphics;
using MideRo.Others;
using MideRo.Audio.AudioLevel;

public class AudioManager
{
    /// <summary>
    /// Scratch emitter overwritten from each sound's IAudioEmitter inside Apply3D. Its values only
    /// mean something during that call.
    /// </summary>
    private readonly AudioEmitter _emitter = new AudioEmitter();
    /// <summary>
    /// Exposed through Listener. Its position is not set in this class.
    /// </summary>
    private readonly AudioListener _listener = new AudioListener();
    /// <summary>
    /// Re-entry guards. A call made while the same operation is running, or while Settings flags a
    /// sound-state change, returns immediately.
    /// </summary>
    private bool _isInStoppingPlaying;
    private bool _isInUpdate;
    private IAudioLevel _audioLevel;

    public Player PlayerInstance { get; set; }
    public AudioListener Listener
    {
        get { return _listener; }
    }
    public Dictionary<int, SoundElement> SoundsGeneralDictionary { get; set; }
    public Dictionary<int, SoundElement> SoundsDictionary { get; set; }
    /// <summary>
    /// Instances started by Play3DSound and PlayAmbientMusic. Update disposes and removes each one
    /// once its state is Stopped.
    /// </summary>
    public List<SoundActive> ActiveSounds = new List<SoundActive>();
    public bool IsInitialized { get; private set; }
    public SoundEffectInstance AmbientSound { get; private set; }

    public void Initialize(ContentManager content, bool isInEditor)
    {
        // These global SoundEffect settings apply in editor mode too.
        SoundEffect.DistanceScale = 20.0f;
        SoundEffect.DopplerScale = 0.1f;

        // In the editor the dictionaries stay unset, yet IsInitialized still becomes true.
        if (!isInEditor)
        {
            SoundsGeneralDictionary = new Dictionary<int, SoundElement>();
            SoundsDictionary = new Dictionary<int, SoundElement>();
            SoundsGeneralDictionary = LibraryOthers.FillSoundMappingsDictionary();
            // Must run after the mapping is filled, because LoadBasicSounds copies the IsBasic
            // entries from SoundsGeneralDictionary.
            LoadBasicSounds(content);
        }

        IsInitialized = true;
    }

    public void LoadSoundsForLevel(Level level, ContentManager content, Player player)
    {
        // Distinct model names of the level's doodads, used to decide which non-basic sounds to
        // load.
        List<string> levelModelNames = level.Doodads.Select(d => d.ModelName).Distinct().ToList();

        // try to find sound by model name match
        foreach (KeyValuePair<int, SoundElement> soundItem in SoundsGeneralDictionary)
        {
            // A sound loads if any of its model names occurs in the level. Add throws if the key
            // is already present, so ClearSoundsForLevel has to run before another level is
            // loaded.
            if (!soundItem.Value.IsBasic && soundItem.Value.ModelNames.Intersect(levelModelNames).Any())
            {
                soundItem.Value.LoadSound(content);
                SoundsDictionary.Add(soundItem.Key, soundItem.Value);
            }
        }

        // try to find doodads to setup sounds for
        foreach (KeyValuePair<int, SoundElement> soundItem in SoundsDictionary)
        {
            if (!soundItem.Value.IsBasic)
            {
                foreach (Doodad doodad in level.Doodads)
                {
                    if (soundItem.Value.ModelNames != null && soundItem.Value.ModelNames.Contains(doodad.ModelName))
                    {
                        // Sounds are keyed by category, so a doodad holds at most one sound per
                        // category. A second one of the same category makes Add throw. The same
                        // SoundElement object is shared by every doodad with a matching model.
                        doodad.Sounds.Add((int)soundItem.Value.GeneralSoundCategory, soundItem.Value);
                    }
                }
            }
        }

        // The level script is chosen by id. For any other id, _audioLevel keeps its previous
        // value.
        if (level.Metadata.LevelId == (int)LevelEnum.oldForest)
        {
            _audioLevel = new OldForestSounds(this, player);
        }
        else if (level.Metadata.LevelId == (int)LevelEnum.MesosoicPark)
        {
            _audioLevel = new MesosoicSounds(this, player);
        }
        else if (level.Metadata.LevelId == (int)LevelEnum.ThePursuit)
        {
            _audioLevel = new PursuitSounds(this, player);
        }
        else if (level.Metadata.LevelId == (int)LevelEnum.RockyPassage)
        {
            _audioLevel = new RockyPassageSounds(this, player);
        }
        else if (level.Metadata.LevelId == (int)LevelEnum.town2)
        {
            _audioLevel = new GhostTownSounds(this, player);
        }
        else if (level.Metadata.LevelId == (int)LevelEnum.MagesDimension)
        {
            _audioLevel = new MagesDimensionSounds(this, player);
        }
        else if (level.Metadata.LevelId == (int)LevelEnum.warpRoom)
        {
            _audioLevel = new WarpRoomSounds(this, player);
        }
    }

    public void ClearSoundsForLevel()
    {
        if (!IsInitialized)
        {
            return;
        }

        // ToList takes a snapshot so entries can be removed while iterating. Basic sounds stay
        // loaded across levels.
        foreach (var item in SoundsDictionary.Where(o => !o.Value.IsBasic).ToList())
        {
            item.Value.SoundEffect.Dispose();
            SoundsDictionary.Remove(item.Key);
        }
    }

    public void StopPlaying()
    {
        if (_isInStoppingPlaying || Settings.IsSoundStateBeingChanged)
        {
            return;
        }

        try
        {
            if (!IsInitialized)
            {
                return;
            }

            _isInStoppingPlaying = true;
            if (AmbientSound?.State == SoundState.Playing)
            {
                AmbientSound.Stop();
            }

            // Instances are stopped but not removed here; the next Update disposes them once their
            // state reads Stopped.
            foreach (SoundActive activeSound in ActiveSounds)
            {
                if (activeSound.Instance.State == SoundState.Playing)
                {
                    activeSound.Instance.Stop();
                }
            }

            _isInStoppingPlaying = false;
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            _isInStoppingPlaying = false;
        }
    }

    public void Update(GameTime gameTime, Level level)
    {
        if (!IsInitialized)
        {
            return;
        }

        // The index advances only when nothing is removed, so a removal does not skip the element
        // that slides into slot i.
        int i = 0;
        while (i < ActiveSounds.Count)
        {
            SoundActive activeSound = ActiveSounds[i];
            if (activeSound.Instance.State == SoundState.Stopped)
            {
                activeSound.Instance.Dispose();
                ActiveSounds.RemoveAt(i);
            }
            else
            {
                // Position and volume are refreshed every frame, so sounds follow emitters that
                // move, such as doodads.
                Apply3D(activeSound);
                i++;
            }
        }

        // lvl random sounds
        if (_audioLevel != null)
        {
            _audioLevel.ProcessLevelRandomSounds(gameTime);
        }        
    }

    public SoundEffectInstance Play3DSound(SoundActionItem soundItem, IAudioEmitter emitter)
    {
        if (!IsInitialized)
        {
            return null;
        }

        if (!Settings.IsSoundEnabled)
        {
            return null;
        }

        var activeSound = new SoundActive();
        // Sounds missing from SoundsDictionary are reported to the game console and return null.
        // An example is a non-basic sound whose model is absent from the current level.
        if (!SoundsDictionary.ContainsKey((int)soundItem))
        {
            GameConsole.Instance.WriteLine("Missing sound: " + soundItem.ToString());
            return null;
        }

        var soundElement = SoundsDictionary[(int)soundItem];
        activeSound.Instance = soundElement.SoundEffect.CreateInstance();
        // A looped instance stays in ActiveSounds until something stops it, so IsPlayed stays true
        // for it.
        activeSound.Instance.IsLooped = soundElement.IsLooped;
        activeSound.Emitter = emitter;
        activeSound.ActionItem = soundItem;
        // Positioning and volume are applied before Play, so playback begins already placed.
        Apply3D(activeSound);
        activeSound.Instance.Play();
        ActiveSounds.Add(activeSound);
        return activeSound.Instance;
    }

    /// <summary>
    /// Skips the IsInitialized and sound-enabled checks. soundItem.Sound is only loaded for the
    /// AmbientSound kind. The instance is recorded as AmbientSound so StopPlaying can stop it.
    /// </summary>
    public void PlayAmbientMusic(MusicElement soundItem, IAudioEmitter emitter)
    {
        var activeSound = new SoundActive();  
        activeSound.Instance = soundItem.Sound.CreateInstance();
        activeSound.Instance.IsLooped = true;
        activeSound.Emitter = emitter;
        activeSound.ActionItem = SoundActionItem.AmbientMusic;
        Apply3D(activeSound);
        activeSound.Instance.Play();
        ActiveSounds.Add(activeSound);
        AmbientSound = activeSound.Instance;
    }

    public bool IsPlayed(SoundActionItem soundItem)
    {
        return ActiveSounds.Any(s => s.ActionItem == soundItem);
    }

    /// <summary>
    /// Emitters are compared by reference, so two emitter objects at the same point count as
    /// different.
    /// </summary>
    public bool IsPlayed(SoundActionItem soundItem, IAudioEmitter emitter)
    {
        return ActiveSounds.Any(s => s.ActionItem == soundItem && s.Emitter == emitter);
    }

    private void Apply3D(SoundActive activeSound)
    {
        _emitter.Position = activeSound.Emitter.Position;
        _emitter.Forward = activeSound.Emitter.Forward;
        _emitter.Up =activeSound.Emitter.Up;
        _emitter.Velocity = activeSound.Emitter.Velocity;
        activeSound.Instance.Apply3D(_listener, _emitter);
         
        // Without PlayerInstance, the volume set by Apply3D is left unchanged.
        if (PlayerInstance != null)
        {
            activeSound.Instance.Volume = GetProperSoundVolume(_emitter);
        }
    }

    /// <summary>
    /// Linear falloff over 30 units. Distance 0 gives 1, 15 gives 0.5, 30 gives 0, and anything
    /// beyond 30 gives 0.
    /// </summary>
    private float GetProperSoundVolume(AudioEmitter emitter)
    {
        float distance = GetDistance(emitter);
        if (distance > 30f)
        {
            return 0;
        }

        if (Math.Abs(distance) < float.Epsilon)
        {
            return 1;
        }

        return 1f - (distance / 30f); 
    }

    private float GetDistance(AudioEmitter emitter)
    {
       // Uses the largest per-axis difference, not straight-line distance. For example, the player
       // at (0,0,0) and an emitter at (10,20,5) gives 20.
       var diff = PlayerInstance.Position - emitter.Position;
       return new float[]{Math.Abs(diff.X), Math.Abs(diff.Y), Math.Abs(diff.Z)}.Max();       
    }

    private void LoadBasicSounds(ContentManager content)
    {
        // load general basic sounds
        foreach (KeyValuePair<int, SoundElement> soundItem in SoundsGeneralDictionary)
        {
            if (soundItem.Value.IsBasic)
            {
                soundItem.Value.LoadSound(content);
                SoundsDictionary.Add(soundItem.Key, soundItem.Value);
            }
        }
    }

    public void PlayCrushSounds(Level level, List<int> doodadsToDraw)
    {
        if (doodadsToDraw != null)
        {
            foreach (int doodadId in doodadsToDraw)
            {
                // The ids index directly into level.Doodads.
                var doodad = level.Doodads[doodadId];
                // Each crush sound plays only once: PlayCrushSound is cleared after starting.
                // Because SoundElements are shared between doodads, one doodad's crush also
                // disables the crush sound for the others.
                if (doodad.Sounds.Count > 0 && doodad.Sounds.ContainsKey((int)GeneralSoundCategory.Crush))
                {
                    var sound = doodad.Sounds[(int)GeneralSoundCategory.Crush];
                    if (sound.PlayCrushSound)
                    {
                        Play3DSound(sound.SoundActionItem, doodad);
                        sound.PlayCrushSound = false;
                    }
                }
            }
        }
    }

    public void PlayIdleSounds(Level level, List<int> doodadsToDraw)
    {
        if (doodadsToDraw != null)
        {
            foreach (int doodadId in doodadsToDraw)
            {
                var doodad = level.Doodads[doodadId];
                // An idle sound starts only when the same sound is not already active with this
                // doodad as its emitter, so each listed doodad keeps a single instance.
                if (doodad.Sounds.Count > 0 && 
                    doodad.Sounds.ContainsKey((int)GeneralSoundCategory.Idle) &&
                    !IsPlayed(doodad.Sounds[(int)GeneralSoundCategory.Idle].SoundActionItem, doodad))
                {
                    Play3DSound(doodad.Sounds[(int)GeneralSoundCategory.Idle].SoundActionItem, doodad);
                }
            }
        }
    }

    internal void InitializeSoundsPerLevel(LevelEnum levelId, ContentManager content)
    {
        // Adds the level-specific mappings. A key already in SoundsDictionary makes Add throw.
        foreach (KeyValuePair<int, SoundElement> soundItem in LibraryOthers.FillSoundMappingsPerLevelDictionary(levelId))
        {
            soundItem.Value.LoadSound(content);
            SoundsDictionary.Add(soundItem.Key, soundItem.Value);
        }
    }

    internal void UpdateAll(GameTime gameTime, Level _level, List<int> allDoodadsWithTransparent)
    {
        if (_isInUpdate || Settings.IsSoundStateBeingChanged)
        {
            return;
        }

        try
        {
            _isInUpdate = true;
            // Idle and crush sounds start before Update, so they are included in the same frame's
            // pruning and 3D refresh.
            PlayIdleSounds(_level, allDoodadsWithTransparent);
            PlayCrushSounds(_level, allDoodadsWithTransparent); // can play immediately without waiting for idle
            Update(gameTime, _level);
            _isInUpdate = false;
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            _isInUpdate = false;
        }
    }
}
