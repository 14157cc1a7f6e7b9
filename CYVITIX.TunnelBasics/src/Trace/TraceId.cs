namespace CYVITIX.TunnelBasics.Trace
{
    /// <summary>
    /// Kind of a trace entry; the callers that pass a plain number use these values.
    /// </summary>
    internal enum TraceId
    {
        AlwaysOn = 0,
        Error = 1,
        Warning = 2,
        FctCalls = 3,
        Trace = 4,
        Info = 5
    }
}
