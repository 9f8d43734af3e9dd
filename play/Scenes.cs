/*
 * Maps each scene name to the root component type that builds it. Boot passes the whole table to
 * Host, then starts the requested scene.
 */
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace Play
{
    // The scene table: each scene of the build and the root component that builds it.
    public static class Scenes
    {
        /// <summary>
        /// These names are the ones accepted on the Program command line, where Universe is the
        /// default.
        /// </summary>
        public static readonly List<(string name, Type root)> Table = new List<(string, Type)>
        {
            ("Universe", typeof(Garrito.Universe.UniverseHub)),
            ("PartnerDemo", typeof(Garrito.Insecta.Integration.BodyIntegrationApp)),
            ("NativeOcean", typeof(Garrito.Ocean.OceanWorld)),
            ("NativeCalmeTra", typeof(SceneNativeCalmeTra)),
            ("BralenoFlight", typeof(SceneBralenoFlight)),
            ("BralenoWarp2", typeof(SceneBralenoWarp2)),
            ("NativeTankTraining", typeof(Garrito.Universe.NativeTankTraining)),
            ("NativeCity", typeof(Garrito.Universe.NativeCity)),
            ("NativeFame", typeof(Garrito.Universe.NativeFame)),
        };

        /// <summary>
        /// Takes the scene name that Program read from the command line.
        /// </summary>
        public static void Boot(string scene)
        {
            Host.Boot(Table);
            Host.Start(scene);
        }
    }
}
