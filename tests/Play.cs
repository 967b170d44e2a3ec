using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyRoofing.Tests
{
    /// <summary>
    /// One game session for a test: the loader starts the plugin (once per process, with its config
    /// under a fresh folder), the world is built anew and the example's host actions drive it.
    /// </summary>
    internal sealed class Play
    {
        internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "easyroofing-tests-" + Guid.NewGuid().ToString("N"));

        internal readonly StringWriter Out = new StringWriter();
        private readonly Host _host;

        static Play()
        {
            Paths.ConfigPath = ConfigFolder;
        }

        internal Play(params string[] actions)
        {
            Engine.Errors.Clear();
            UnityEngine.Random.InitState(7);
            // The stand-ins print what the player is shown on standard output.
            System.Console.SetOut(Out);
            _host = Host.Start(Out);
            Plugin.GuideSeen.Value = true;
            RooferController.SetTarget(null);
            // Roof families are found again for a new database at most once a second.
            Do("wait 1.1");
            Do(actions);
        }

        internal Play Do(params string[] actions)
        {
            foreach (string action in actions)
            {
                _host.Do(action);
            }
            return this;
        }

        internal static Player Me => Player.m_localPlayer;

        internal static string Last => Me.m_messages.LastOrDefault();

        /// <summary>
        /// The roof pieces standing in the scene, as "prefab x" for the ones on the test row.
        /// </summary>
        internal static List<string> Pieces(string prefix)
        {
            return Resources.FindObjectsOfTypeAll<Piece>()
                .Where(p => p.gameObject.activeInHierarchy && Utils.GetPrefabName(p.gameObject).StartsWith(prefix))
                .Select(p => Utils.GetPrefabName(p.gameObject) + " " + p.transform.position.x)
                .OrderBy(s => s).ToList();
        }

        /// <summary>
        /// The roofer's hammer in hand, the given roof family chosen through the menu.
        /// </summary>
        internal static string[] Roofer(string family)
        {
            return new[]
            {
                "give EasyRoofing_RooferHammer 1", "equip EasyRoofing_RooferHammer", "aim 0 0 -20",
                "press BuildMenu", "click Roof_" + family
            };
        }

        internal static RitualChest Chest()
        {
            return Resources.FindObjectsOfTypeAll<RitualChest>().Single(c => c.gameObject.activeInHierarchy);
        }

        internal void NoErrors()
        {
            Assert.Empty(Engine.Errors);
        }
    }
}
