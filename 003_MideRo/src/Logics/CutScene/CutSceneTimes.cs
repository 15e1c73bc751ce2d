/*
 * Turns a cut-scene step's millisecond offsets into absolute DateTime bounds, anchored to the
 * start time held by the shared controller singleton.
 */
using MideRo.Logics.CutScene;
using System;

namespace MideRo.Logics.CutScene
{
    public class CutSceneTimes
    {
        /// <summary>
        /// Millisec
        /// </summary>
        private int _startTime;

        /// <summary>
        /// Millisec
        /// </summary>
        private int _endTime;

        /// <summary>
        /// Holds an absolute DateTime, not a millisecond count.
        /// </summary>
        public DateTime StartTimeMs { get; set; }

        public DateTime EndTimeMs { get; set; }

        public CutSceneTimes(int startTime, int endTime)
        {
            _startTime = startTime;
            _endTime = endTime;
        }

        /// <summary>
        /// Call only after the controller has set SceneStartedTime; offsets 500 and 2000 with scene
        /// start T give T+0.5s and T+2s.
        /// </summary>
        public void UpdateTimes()
        {
            if (CutSceneController.Instance.SceneStartedTime.HasValue)
            {
                StartTimeMs = CutSceneController.Instance.SceneStartedTime.Value.AddMilliseconds(_startTime);
                EndTimeMs = CutSceneController.Instance.SceneStartedTime.Value.AddMilliseconds(_endTime);
            }
            else
            {
                // Without a start time, both bounds keep their earlier values, or DateTime
                // defaults if never set; only a console line is written.
                GameConsole.Instance.WriteLine("CutSceneController.Instance.SceneStartedTime has no value");
            }
        }
    }
}
