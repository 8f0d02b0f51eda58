namespace Agent.Core;

/// <summary>
/// An agent failure whose message names the step that failed, along with any tool output.
/// </summary>
public sealed class AgentException : Exception
{
    public AgentException(string message) : base(message)
    {
    }
}
