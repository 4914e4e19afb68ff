/*
 * Mutable notification holding a name, sender, string details and object-valued details; every
 * property starts as null.
 */
namespace PrivaRo;

using System.Collections.Generic;

public class Notification : INotification {
    public string name { get; set; }
    public object sender { get; set; }
    public Dictionary<string, string> info { get; set; }
    public Dictionary<string, object> infoEx { get; set; }
}
