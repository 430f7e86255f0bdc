namespace KeyboardHook
{
    /// <summary>
    /// The wParam of a registered message from the hook server to this client.
    /// </summary>
    public enum ServerToClientWparam
    {
        GetHandle,
        Closed,
        OtherError,
        KeyboardCommand
    }

    /// <summary>
    /// The wParam of a registered message from this client to the hook server.
    /// </summary>
    public enum MessageCommand
    {
        ExitProcess,
        LoadConfig
    }
}
