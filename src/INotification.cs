/*
 * Shape of a notification: a name, a sender and two maps of details.
 */
namespace PrivaRo;

using System.Collections.Generic;

public interface INotification {
    string name { get; set; }
    object sender { get; set; }
    Dictionary<string, string> info { get; set; }
    Dictionary<string, object> infoEx { get; set; }
}
