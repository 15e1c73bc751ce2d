/*
 * Bundles a parameterless callback with its cut-scene method kind, its timing window and its
 * sequence number.
 */
using MideRo.Logics.CutScene;
using System;

namespace MideRo.Logics.CutScene
{
    internal class CutSceneMethodMetadata
    {
        public Action Method;

        public CutSceneMethodsEnum CutSceneMethos;

        public CutSceneTimes Times;

        public int SequenceId;
    }
}
