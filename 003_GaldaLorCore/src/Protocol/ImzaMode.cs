namespace GaldaLor.Core.Protocol
{
    /// <summary>
    /// LocalFile and Callback are the two ways a job's result can be handled; their meaning lives
    /// in code that uses them.
    /// </summary>
    public enum ImzaMode { LocalFile, Callback }
}
