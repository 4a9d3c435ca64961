/*
 * Audit model plus sync and delay flags, with DelayAt and SyncAt defaulting to local DateTime.Now.
 */
namespace Common.Service.Models;

public class SyncModel : AuditModel
{
    #region Prop

    public bool IsSync { get; set; }
    public bool IsDelay { get; set; }

    public DateTime DelayAt { get; set; } = DateTime.Now;
    public DateTime SyncAt { get; set; } = DateTime.Now;

    #endregion
}
