/*
 * Holds a fixed table of level metadata keyed by level code name and answers lookups on it by code
 * name, level id or sequence number. It also gives the next level in play order and computes a
 * level's score. One shared instance is built lazily on first access to Instance, its constructor
 * fills the table, and every method reads that one dictionary. Lookups by id or sequence number
 * scan the entries with FirstOrDefault, which yields a default pair with a null Value when nothing
 * matches.
 */
using MideRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MideRo.World
{
    public sealed class LevelManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, on the first read of
        /// Instance, even under concurrent access.
        /// </summary>
        private static readonly Lazy<LevelManager> Lazy =
            new Lazy<LevelManager>(() => new LevelManager());

        public static LevelManager Instance => Lazy.Value;

        /// <summary>
        /// Maps code name to metadata; filled once in the constructor and not modified by any
        /// method of this class.
        /// </summary>
        private readonly Dictionary<string, LevelMetadata> _levelMetadataMapping; 



        /// <summary>
        /// Returns the dictionary itself, so changes a caller makes to it are seen by every later
        /// lookup.
        /// </summary>
        public Dictionary<string, LevelMetadata> GetAll()
        {
            return _levelMetadataMapping;
        }

        /// <summary>
        /// A default pair from FirstOrDefault has a null Value, which maps to the text Unknown.
        /// </summary>
        public string GetFullName(int id)
        {
            var item = _levelMetadataMapping.FirstOrDefault(t => t.Value.LevelId == id);
            if (item.Value == null)
            {
                return "Unknown";
            }

            return item.Value.LevelNameFull;
        }

        /// <summary>
        /// Returns null when no entry has that sequence number. The table uses each sequence number
        /// from 0 to 15 once, so any of those finds exactly one level.
        /// </summary>
        public LevelMetadata GetLevelMetadataForLevelSequenceNumber(int seqNumber)
        {
            return _levelMetadataMapping.FirstOrDefault(x => x.Value.LevelSequenceNumber == seqNumber).Value;
        }
        
        /// <summary>
        /// Returns null for an id not in the table, whose ids run from 1 to 16.
        /// </summary>
        public LevelMetadata GetLevelMetadataForLevelId(int levelId)
        {
            return _levelMetadataMapping.FirstOrDefault(s => s.Value.LevelId == levelId).Value;
        }
        
        /// <summary>
        /// The key match is exact and case-sensitive under the default string comparer: town2
        /// matches, Town2 does not. An unknown name gets a new placeholder with LevelId 0 and name
        /// Unknown instead of null, and that placeholder is not added to the table.
        /// </summary>
        public LevelMetadata GetLevelMetadataForLevelCodeName(string levelCodeName)
        {
            if (_levelMetadataMapping.ContainsKey(levelCodeName))
            {
                _levelMetadataMapping.TryGetValue(levelCodeName, out var levelMeta);
                
                return levelMeta;
            }
            
            return new LevelMetadata
            {
                LevelId = 0, 
                LevelNameFull = "Unknown"
            };
        }

        /// <summary>
        /// Sum of two parts. The time part falls linearly from 5000 at zero to 0 at five minutes
        /// (300000 ms) and is clamped at 0 beyond that, so 150000 ms gives 2500. The point part is
        /// points divided by MaxPointsPossible times 5000, so 30 of 40 gives 3750. A level with
        /// MaxPointsPossible 0 scores 0 on points instead of dividing by zero, and the int casts
        /// truncate both parts toward zero.
        /// </summary>
        public int ComputePointsScore(Level level, TimeSpan playerTime, int points)
        {
            var timeScore = (int)(5000 - playerTime.TotalMilliseconds / 300000 * 5000);
            if (timeScore < 0)
            {
                timeScore = 0;
            }

            var pointScore = level.MaxPointsPossible == 0
                ? 0
                : (int)((double)(points) / (double)level.MaxPointsPossible * 5000);
            return timeScore + pointScore;
        }

        /// <summary>
        /// Finds the entry whose sequence number is one higher. From sequence 12 (boss1) it returns
        /// 15, the id of cut3 at sequence 13. From the last entry, outro at 15, there is no
        /// successor and the result is -1.
        /// </summary>
        internal int GetNextLevelId(int currentLevelSequenceNumber)
        {
            var item = _levelMetadataMapping.FirstOrDefault(s => s.Value.LevelSequenceNumber == currentLevelSequenceNumber + 1);
            if (item.Value == null)
            {
                return -1;
            }
            return item.Value.LevelId;
        }

        /// <summary>
        /// Precondition: id must be in the table, because an unmatched FirstOrDefault has a null
        /// Value and reading its LevelSequenceNumber throws. For id 1 (sequence 1) the result is
        /// 13, the id of cut1 at sequence 2.
        /// </summary>
        internal int GetNextLevelIdForCurrentLevelId(int id)
        {
            var sn = _levelMetadataMapping.FirstOrDefault(s => s.Value.LevelId == id).Value.LevelSequenceNumber;
            return GetNextLevelId(sn);
        }

        /// <summary>
        /// LevelId numbers the entries 1 to 16 in table order, while LevelSequenceNumber sets play
        /// order from intro at 0 to outro at 15, so the two numbers differ. boss1 and boss2 carry
        /// ids 10 and 11, the ids LevelBossHelper branches on.
        /// </summary>
        public LevelManager()
        {
            _levelMetadataMapping = new Dictionary<string, LevelMetadata>
            {
                {
                    "ThePursuit", new LevelMetadata
                    {
                        LevelId = 1,
                        LevelNameFull = "The Pursuit",
                        LevelSequenceNumber = 1,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "town2", new LevelMetadata
                    {
                        LevelId = 2,
                        LevelNameFull = "Ghost Town",
                        LevelSequenceNumber = 3,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "MagesDimension", new LevelMetadata
                    {
                        LevelId = 3,
                        LevelNameFull = "Mage's Dimension",
                        LevelSequenceNumber = 5,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "MesosoicPark", new LevelMetadata
                    {
                        LevelId = 4,
                        LevelNameFull = "Mesosoic Park",
                        LevelSequenceNumber = 8,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "RockyPassage", new LevelMetadata
                    {
                        LevelId = 5,
                        LevelNameFull = "Rocky Passage",
                        LevelSequenceNumber = 7,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "oldForest", new LevelMetadata
                    {
                        LevelId = 6,
                        LevelNameFull = "Old Forest",
                        LevelSequenceNumber = 4,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "desert", new LevelMetadata
                    {
                        LevelId = 7,
                        LevelNameFull = "Desert",
                        LevelSequenceNumber = 6,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "SpaceChase", new LevelMetadata
                    {
                        LevelId = 8,
                        LevelNameFull = "Cloud City Chase",
                        LevelSequenceNumber = 10,
                        LevelKind = LevelKind.Autorun
                    }
                },
                {
                    "warpRoom", new LevelMetadata
                    {
                        LevelId = 9,
                        LevelNameFull = "Room of Mysteries",
                        LevelSequenceNumber = 9,
                        LevelKind = LevelKind.Regular
                    }
                },
                {
                    "boss1", new LevelMetadata
                    {
                        LevelId = 10,
                        LevelNameFull = "The Encounter",
                        LevelSequenceNumber = 12,
                        LevelKind = LevelKind.Boss
                    }
                },
                {
                    "boss2", new LevelMetadata
                    {
                        LevelId = 11,
                        LevelNameFull = "The Final Fight",
                        LevelSequenceNumber = 14,
                        LevelKind = LevelKind.Boss
                    }
                },
                {
                    "intro", new LevelMetadata
                    {
                        LevelId = 12,
                        LevelNameFull = "Intro",
                        LevelSequenceNumber = 0,
                        LevelKind = LevelKind.CutScene
                    }
                },
                {
                    "cut1", new LevelMetadata
                    {
                        LevelId = 13,
                        LevelNameFull = "Cutscene1",
                        LevelSequenceNumber = 2,
                        LevelKind = LevelKind.CutScene
                    }
                },
                {
                    "cut2", new LevelMetadata
                    {
                        LevelId = 14,
                        LevelNameFull = "Cutscene2",
                        LevelSequenceNumber = 11,
                        LevelKind = LevelKind.CutScene
                    }
                },
                {
                    "cut3", new LevelMetadata
                    {
                        LevelId = 15,
                        LevelNameFull = "Cutscene3",
                        LevelSequenceNumber = 13,
                        LevelKind = LevelKind.CutScene
                    }
                },
                {
                    "outro", new LevelMetadata
                    {
                        LevelId = 16,
                        LevelNameFull = "Outro",
                        LevelSequenceNumber = 15,
                        LevelKind = LevelKind.CutScene
                    }
                }
            };
        }
    }
}
