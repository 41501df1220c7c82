// Stand-in for the game (RoR2): game load, runs, stages (scene, ground, ground nodes), scene exit and teleporter events. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Navigation
{
    /// <summary>Node positions of a stage's navigation graph.</summary>
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;

            public NodeIndex(int nodeIndex)
            {
                this.nodeIndex = nodeIndex;
            }
        }

        private Vector3[] nodePositions = Array.Empty<Vector3>();

        public int GetNodeCount() => nodePositions.Length;

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            int i = nodeIndex.nodeIndex;
            if (i >= 0 && i < nodePositions.Length)
            {
                position = nodePositions[i];
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        internal void SetNodes(IList<Vector3> positions)
        {
            nodePositions = positions != null ? new List<Vector3>(positions).ToArray() : Array.Empty<Vector3>();
        }
    }
}

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static Action onLoad;

        public static bool loaded { get; private set; }

        /// <summary>
        /// Host: the game has loaded. Makes English the current language if none is yet (raising
        /// Language.onCurrentLanguageChanged), then raises onLoad once; later calls do nothing.
        /// </summary>
        public static void HostFireOnLoad()
        {
            if (loaded) return;
            loaded = true;
            if (Language.currentLanguage == null) Language.HostSetCurrentLanguage("en");
            HostEvents.Raise(onLoad);
        }
    }

    /// <summary>The current run: its stage count; run start and destroy events.</summary>
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        public int stageClearCount;

        /// <summary>
        /// Host: starts a run as the server (NetworkServer.active = true), ending any current one first: a "Run"
        /// object with Run and TeamManager, then onRunStartGlobal.
        /// </summary>
        public static Run HostStartRun()
        {
            if (instance != null) HostEndRun();
            NetworkServer.active = true;
            var runObject = new GameObject("Run");
            DontDestroyOnLoad(runObject);
            Run run = runObject.AddComponent<Run>();
            runObject.AddComponent<TeamManager>();
            instance = run;
            HostEvents.Raise(onRunStartGlobal, run);
            return run;
        }

        /// <summary>Host: ends the current run at once (its object is destroyed, raising onRunDestroyGlobal).</summary>
        public static void HostEndRun()
        {
            if (instance != null) DestroyImmediate(instance.gameObject);
            instance = null;
        }

        private void OnDestroy()
        {
            if (instance != this && instance != null) return;
            instance = null;
            HostEvents.Raise(onRunDestroyGlobal, this);
        }
    }

    /// <summary>The scene's information: its ground node graph.</summary>
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        public NodeGraph groundNodes;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    /// <summary>The current stage.</summary>
    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;

        /// <summary>
        /// Host: starts a stage of the named scene (a run is started first if none is). A stage after the first
        /// in the run counts one more cleared stage and removes the previous stage object. The stage object holds
        /// Stage and SceneInfo; a child "Ground" is a 2000 x 1 x 2000 box on the world layer whose top is y = 0.
        /// Ground nodes: the given positions, or when null a 7 x 7 grid 30 m apart centred on the origin at y = 0
        /// (pass an empty array for none). Then onStageStartGlobal.
        /// </summary>
        public static Stage HostStartStage(string sceneName, Vector3[] groundNodePositions = null)
        {
            if (Run.instance == null) Run.HostStartRun();
            if (instance != null)
            {
                Run.instance.stageClearCount++;
                // A scene load: all goes but what is kept across scenes (the run) and the player team's characters.
                UnityEngine.Host.LoadScene(go => go.GetComponent<CharacterMaster>()?.teamIndex == TeamIndex.Player || go.GetComponent<CharacterBody>()?.teamComponent?.teamIndex == TeamIndex.Player);
                instance = null;
            }

            SceneDef sceneDef = SceneCatalog.Register(sceneName);
            SceneCatalog.SetCurrentScene(sceneDef);

            var stageObject = new GameObject("Stage " + sceneName);
            var ground = new GameObject("Ground");
            ground.transform.SetParent(stageObject.transform, false);
            ground.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            ground.layer = LayerIndex.world.intVal;
            BoxCollider groundCollider = ground.AddComponent<BoxCollider>();
            groundCollider.size = new Vector3(2000f, 1f, 2000f);

            NodeGraph graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = sceneName + "GroundNodes";
            if (groundNodePositions == null)
            {
                var grid = new List<Vector3>();
                for (int x = -3; x <= 3; x++)
                {
                    for (int z = -3; z <= 3; z++) grid.Add(new Vector3(x * 30f, 0f, z * 30f));
                }
                graph.SetNodes(grid);
            }
            else
            {
                graph.SetNodes(groundNodePositions);
            }

            SceneInfo sceneInfo = stageObject.AddComponent<SceneInfo>();
            sceneInfo.groundNodes = graph;
            Stage stage = stageObject.AddComponent<Stage>();
            stage.sceneDef = sceneDef;
            instance = stage;
            HostEvents.Raise(onStageStartGlobal, stage);
            return stage;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class SceneExitController : MonoBehaviour
    {
        public static event Action<SceneExitController> onBeginExit;

        /// <summary>Host: a scene exit begins (a "SceneExitController" object under the stage, then onBeginExit).</summary>
        public static SceneExitController HostBeginExit()
        {
            var exitObject = new GameObject("SceneExitController");
            if (Stage.instance != null) exitObject.transform.SetParent(Stage.instance.transform, false);
            SceneExitController controller = exitObject.AddComponent<SceneExitController>();
            HostEvents.Raise(onBeginExit, controller);
            return controller;
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }

        public static event Action<TeleporterInteraction> onTeleporterFinishGlobal;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>Host: the stage's teleporter (made under the stage when missing) finishes, raising onTeleporterFinishGlobal.</summary>
        public static TeleporterInteraction HostFinishTeleporter()
        {
            if (instance == null)
            {
                var teleporterObject = new GameObject("Teleporter");
                if (Stage.instance != null) teleporterObject.transform.SetParent(Stage.instance.transform, false);
                instance = teleporterObject.AddComponent<TeleporterInteraction>();
            }
            HostEvents.Raise(onTeleporterFinishGlobal, instance);
            return instance;
        }
    }
}
