// The game as the program starts it: a fresh engine, a fresh persistent folder, then the host's start with the
// menu choice of the arguments (a new free game by default). Tests run one at a time: the engine is static.
using System;
using System.IO;
using System.Linq;
using FarmHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FarmManager.Tests
{
    public static class Game
    {
        // One persistent folder for the run (the game keeps its paths), emptied at each start unless keepSaves.
        static readonly string folder = Path.Combine(Path.GetTempPath(), "farm-tests-" + Guid.NewGuid().ToString("N"));

        // Starts the game; keepSaves keeps the saves and settings of the previous start.
        public static void Start(bool keepSaves = false, params string[] args)
        {
            // A fresh engine state for each start. The persistent path is set after it, before the
            // host boots.
            PlayerLoop.Reset();
            Application.persistentDataPath = folder;
            // Created before the file listing below, which throws on a folder that does not exist
            // yet at the first start. Saves also lists this folder.
            Directory.CreateDirectory(Path.Combine(folder, "saves"));
            if (!keepSaves)
            {
                // The files only: the game's worker threads may still be listing the folders.
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    File.Delete(file);
                }
                // Autosave off, as a player sets it: its period is real time, which here runs by the frames, so the
                // game's default (15 min) came within a long test, and a save still being written when the next began
                // threw in the saving thread. The tests of autosave turn it on themselves.
                PlayerPrefs.SetInt("Autosave", 0);
                PlayerPrefs.Save();
            }
            // Boot reports failure as false, so the test stops here instead of failing later on a
            // missing game object.
            Assert.True(Host.Boot(args), "the game did not start");
        }

        // A line typed into the developer console, then the frames the host runs after a line.
        public static void Console(string line)
        {
            Host.Type(line);
            Host.Frames(Host.FramesPerLine);
        }

        public static void Frames(int count)
        {
            Host.Frames(count);
        }

        // Runs frames until the condition holds (at most the given game-loop seconds); true if it held.
        public static bool RunUntil(Func<bool> condition, float seconds = 120f)
        {
            // The frame budget comes from game-loop seconds: at a step of 0.02 s, 120 s is at most
            // 6000 frames. The condition is checked before each frame, so no frame runs if it
            // already holds.
            for (int i = 0; i < seconds / Host.Step && !condition(); i++)
            {
                Host.Frames(1);
            }
            // Checked once more so the result covers the last frame run.
            return condition();
        }

        public static T Find<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectOfType<T>();
        }

        // The exceptions that the game logs while the action runs.
        public static System.Collections.Generic.List<string> Exceptions(Action action)
        {
            var errors = new System.Collections.Generic.List<string>();
            Action<LogType, string> log = (type, text) =>
            {
                // Only exceptions are collected; errors and warnings the game logs are not
                // returned.
                if (type == LogType.Exception)
                {
                    errors.Add(text);
                }
            };
            Debug.logged += log;
            try
            {
                action();
            }
            finally
            {
                // Removed in finally: the event is static, so a handler left on by a throwing
                // action would keep collecting during later tests.
                Debug.logged -= log;
            }
            return errors;
        }

        public static string ConsoleText => Find<Assets.Scripts.Console>().DisplayText.text;

        /// <summary>
        /// File names only, without the folder.
        /// </summary>
        public static string[] Saves => Directory.GetFiles(Path.Combine(Application.persistentDataPath, "saves")).Select(Path.GetFileName).ToArray();
    }
}
