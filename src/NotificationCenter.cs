namespace PrivaRo;

// Holds the shared notification manager
public class NotificationCenter {
    /// <summary>
    /// Created once when the type is first touched and shared by every caller of Manager.
    /// </summary>
    private static NotificationManager _manager = new NotificationManager();

    // Return the singleton notification manager used
    public static NotificationManager Manager { get => _manager; }
}
