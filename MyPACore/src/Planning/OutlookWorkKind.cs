namespace MyPA.Planning
{
    /// <summary>
    /// The kind of work about to be started against Outlook, as asked of
    /// <see cref="OutlookHealth.MayStart"/>. Local work never touches Outlook and always may start;
    /// a Probe is let through while Outlook reports itself offline, to find out whether it is back.
    /// Every other kind needs a working Outlook.
    /// </summary>
    public enum OutlookWorkKind
    {
        General = 0,
        Local,
        Probe,
        Read,
        TransientRead,
        Write,
        Update,
        Editing,
        Querying,
        Interactive,
        Foreground,
        Background,
        BackgroundRefresh,
        ReadingPane,
        Automatic,
        Watchdog,
    }
}
