/*
 * A record with a type, a text and a data string, on the shared sync base.
 */
using System.Text.Json;

namespace WELBEZO.Data.Models.Record;

public class Message : Common.Service.Models.SyncModel
{
    public string Type { get; set; }
    public string Text { get; set; }
    public string Data { get; set; }
}
