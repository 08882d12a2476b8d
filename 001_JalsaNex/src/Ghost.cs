namespace JalsaNex;

// Призрак — найденное на диске приложение с его следами.
internal class GhostApp
{
    public string Name;             // имя папки или отображаемое имя
    public string Path;             // полный путь на диске
    public long SizeBytes;          // размер папки в байтах
    public string MainExe;          // путь к лучшему кандидату в основной .exe
    public string Location;         // человекочитаемая подпись
    public bool LikelyMicrosoft;    // вероятно, компонент Microsoft
    public string SizeText
    {
        get
        {
            // 1048576 is 1024 * 1024. For example, 1610612736 bytes is 1536 MB, shown as "1.5 ГБ"
            // with the current culture's decimal separator.
            double mb = SizeBytes / 1048576.0;
            if (mb >= 1024) return (mb / 1024.0).ToString("0.0") + " ГБ";
            return mb.ToString("0.0") + " МБ";
        }
    }
    /// <summary>
    /// Kept when the exe has no company name.
    /// </summary>
    public string Publisher = "неизвестен";
    public string RiskHint = "";
}
