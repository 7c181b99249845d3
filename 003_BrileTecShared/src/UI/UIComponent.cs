namespace BrileTec.Shared.UI;

/// <summary>
/// UI 確認按鈕或命令列的視覺強調。
/// </summary>
public enum UIButtonTone
{
    /// <summary>
    /// 預設的共享控制色調。
    /// </summary>
    Neutral,

    /// <summary>
    /// 主動作強調色。
    /// </summary>
    Accent,

    /// <summary>
    /// 成功或就緒強調色。
    /// </summary>
    Success,

    /// <summary>
    /// 警示強調色。
    /// </summary>
    Warning,

    /// <summary>
    /// 標記危及摧毀的危險強調色。
    /// </summary>
    Danger,

    /// <summary>
    /// 較弱的次要強調色。
    /// </summary>
    Subtle,
}

/// <summary>
/// 語意化的戰場視覺狀態。
/// </summary>
public enum UIState
{
    /// <summary>
    /// 標準戰場關聯。
    /// </summary>
    Neutral,

    /// <summary>
    /// 玩家擁有的穩定單位。
    /// </summary>
    Stable,

    /// <summary>
    /// 玩家擁有的受損或脆弱單位。
    /// </summary>
    Warning,

    /// <summary>
    /// 關鍵玩家擁有狀態，包括無法替換的單位或自身生命值。
    /// </summary>
    Danger,

    /// <summary>
    /// 敵軍戰場狀態。
    /// </summary>
    Enemy,

    /// <summary>
    /// 該位置已達到 CRIT 門檻，適合跨語系或配色的條碼式脈衝。
    /// </summary>
    Crit,
}

/// <summary>
/// 可停靠 Showcase 面板標頭的視覺裝飾模式。
/// </summary>
public enum UIWindowHeaderStyle
{
    /// <summary>
    /// 停靠面板標準飾邊，外加標籤正上方刻度標記。
    /// </summary>
    Decorated,

    /// <summary>
    /// 均勻細線標頭，遵循正交摺疊/關閉按鈕。
    /// </summary>
    Simple,
}

/// <summary>
/// 全域 Dock Canvas 包裝器的面板語意分類。
/// </summary>
public enum UIWindowPresentationCategory
{
    /// <summary>
    /// 一般應用程式/工具視窗：飾邊標頭 + 關閉；停靠但不入塢。
    /// </summary>
    StandardWindow,

    /// <summary>
    /// 靜態協調面板：飾邊標頭；不可關閉/折疊；可指派佈局（不可入塢）。
    /// </summary>
    StaticWindow,

    /// <summary>
    /// 玩家擁有的科技關聯面板：飾邊標頭 + 關閉 + 折疊 + 入塢；可指派佈局。
    /// </summary>
    PlayerWindow,

    /// <summary>
    /// 開發輔助/編輯器：簡單標頭 + 關閉 + 折疊 + 釘住；可停靠，但不可入塢。
    /// </summary>
    ToolWindow,

    /// <summary>
    /// 裸色設計預覽：簡單標頭 + 關閉 + 折疊 + 可拖動外框 + 調整大小 + 釘住；不可停靠。
    /// </summary>
    BareWindow,
}
