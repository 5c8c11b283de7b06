using System;

namespace QuareFen.Core.Contracts.Interfaces;

/// <summary>The app's log, handed in by whoever creates the clipboard.</summary>
public interface ILogger
{
    /// <summary>Records something that went wrong but did not stop the app.</summary>
    void LogWarn(string message, Exception? error = null);
}
