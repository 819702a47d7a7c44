using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimFox.Tests;

public class JobTests
{
    [Fact]
    public void StartPatchesTheGameAndLogsReady()
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            using var host = new Host();
            Assert.Contains("Valheim Fox ready. Fox is available during character creation.", log.ToString());
            Assert.NotNull(Host.Field<object>(Host.Plugin, "network"));
            Assert.NotNull(Host.Field<object>(Host.Plugin, "scent"));
            Assert.True(HarmonyLib.Harmony.HasAnyPatches("examplemodder.valheim.fox"));
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
