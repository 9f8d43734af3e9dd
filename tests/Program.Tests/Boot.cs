using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    // Boots the stand-in as the start does, with the start's scene table, and keeps what the scene logs.
    public sealed class Boot : IDisposable
    {
        public readonly List<string> Log = new List<string>();
        readonly Application.LogCallback listener;

        public Boot(string scene, int frames = 60, params (string name, Type root)[] extra)
        {
            // Subscribed before booting, so lines logged by the initializers and the first scene's
            // start are kept too.
            listener = (text, stack, type) => Log.Add(text);
            Application.logMessageReceived += listener;
            Host.Boot(Play.Scenes.Table.Concat(extra));
            Host.Start(scene);
            Host.Frames(frames);
        }

        public static List<string> Screen => Host.ScreenLines();

        /// <summary>
        /// The event is static, so the handler is removed to keep later tests' messages out of this
        /// list.
        /// </summary>
        public void Dispose() => Application.logMessageReceived -= listener;
    }

    // A root for the scenes whose own code is not in the build yet: it proves the switch took place.
    public sealed class SceneProbe : MonoBehaviour { }
}
