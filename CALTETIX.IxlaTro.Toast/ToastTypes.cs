namespace CALTETIX.IxlaTro.Toast
{
    /// <summary>
    /// トーストの表示位置（UserSettings.ToastPosition の値）
    /// </summary>
    public enum ToastPositions
    {
        RightBottom,
        LeftBottom,
        LeftUp,
        RightUp,
        Center,
    }

    /// <summary>
    /// トーストの表示結果
    /// </summary>
    public enum ToastResultCodes
    {
        Failed,
        TimeOut,
        Activated,
    }
}
