namespace SYDATRA.ViewModels;

/// <summary>
/// Which button the user chose in the backup dialog; each member's own comment describes its
/// effect.
/// </summary>
public enum BackupActionType
{
    /// <summary>
    /// כפתור "ביטול" - יבוטל התהליך
    /// </summary>
    Cancel,
    
    /// <summary>
    /// כפתור "שחזר" - ייאסף כל מה שיש ויפיץ אותו לפי מס. המדפסת
    /// </summary>
    Restore,
    
    /// <summary>
    /// כפתור "גיבוי" - יגבה את מה שיש לפי מס. המדפסת בתיקיה לפי התאריך העדכני
    /// </summary>
    Backup
}
