namespace Obdania.Tests.Engine;

/// <summary>Tests that point the engine's static state (app-data folder, launch pipe name) elsewhere run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EngineStateCollection
{
    public const string Name = "Engine static state";
}
