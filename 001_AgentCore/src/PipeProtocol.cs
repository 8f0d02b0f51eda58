using System.IO.Pipes;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// The control pipe used to talk to the running agent.
/// </summary>
public static class PipeProtocol
{
    public const string PipeName = "priterix-field-agent";
}
