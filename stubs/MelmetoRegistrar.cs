// Stand-in for MelmetoAgentRegistrar, which registers the agents with the engine: the replay
// directory is the folder that the MELMETO_REPLAY_DIR environment variable names.
using System;

namespace MelmetoAgentRegistrar
{
    public class MelmetoRegistrar
    {
        public string GetReplayDirectoryPath()
        {
            return Environment.GetEnvironmentVariable("MELMETO_REPLAY_DIR") ?? throw new InvalidOperationException("MELMETO_REPLAY_DIR is not set");
        }
    }
}
