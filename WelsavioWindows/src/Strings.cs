/*
 * Each UI string exists in two fixed copies, English and Simplified Chinese, and every member
 * picks one with a single flag that is computed once from the system UI language. Properties are
 * expression-bodied, so each read runs the ternary again, but the flag never changes after the
 * type is first used. Members that take an argument insert the caller's value into both languages
 * unchanged, with no formatting or range check. Error codes become text through one switch that
 * falls back to an empty string, so an unlisted code shows no message.
 */
using System;
using Welsavio.Core.Auth;
using Welsavio.Core.Notifications;
using Welsavio.Core.Recording;

namespace Welsavio.Windows;

/// <summary>
/// The app's own UI copy: the window's native controls, the tray menu, and prompts that have to work before the web
/// app has loaded (sign-in, load failure). English and 简体中文, picked by the system language.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// Only the culture name's first two letters matter, compared case-insensitively: "zh-CN",
    /// "zh-TW" and "zh-Hant-HK" all give Chinese, while "en-US" or the invariant culture's empty
    /// name give English. The value is read once during type initialization, so a UI culture
    /// changed later while the app runs has no effect.
    /// </summary>
    static readonly bool Zh = System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The sign-in title, body and button text are assigned once when the main window is
    /// constructed, so they are never re-read during that window's life.
    /// </summary>
    public static string SignInTitle => Zh ? "登录 Welsavio" : "Sign in to Welsavio";

    public static string SignInBody
        => Zh ? "点下面的按钮，在浏览器里完成登录。" : "You'll finish signing in in your browser.";

    public static string SignInButton => Zh ? "用浏览器登录" : "Sign in with browser";

    /// <summary>
    /// Sign-in status shows this only when there is no login error, no exchange is running and the
    /// flow is waiting on the browser. The button stays enabled in that state, which is what lets
    /// the user click it again as the text suggests.
    /// </summary>
    public static string WaitingForBrowser
        => Zh ? "正在等浏览器完成登录。浏览器没打开的话，再点一次按钮。" : "Waiting for your browser. If it didn't open, click the button again.";

    /// <summary>
    /// While an exchange runs, the sign-in button is disabled, so this text appears with a button
    /// that cannot be clicked.
    /// </summary>
    public static string FinishingSignIn => Zh ? "正在完成登录…" : "Finishing sign-in…";

    /// <summary>
    /// The loading panel starts with this text, and it is overwritten only when the web runtime
    /// turns out to be missing.
    /// </summary>
    public static string Loading => Zh ? "正在加载…" : "Loading…";

    /// <summary>
    /// When this replaces the loading text, the window stops without restoring the session, so this
    /// message remains as the window's final state.
    /// </summary>
    public static string WebViewMissing => Zh
        ? "Welsavio 需要 Microsoft Edge WebView2 运行时。请从微软官网安装后重新打开 Welsavio。"
        : "Welsavio needs the Microsoft Edge WebView2 Runtime. Install it from Microsoft, then reopen Welsavio.";

    // Tray menu.
    public static string TrayOpen => Zh ? "打开 Welsavio" : "Open Welsavio";

    public static string TrayCheckForUpdates => Zh ? "检查更新" : "Check for updates";

    /// <summary>
    /// The version is inserted as given, so "1.4.2" reads "Restart to update to 1.4.2" or "重启并更新到
    /// 1.4.2".
    /// </summary>
    public static string TrayRestartToUpdate(string version)
        => Zh ? $"重启并更新到 {version}" : $"Restart to update to {version}";

    public static string TrayAbout => Zh ? "关于 Welsavio" : "About Welsavio";

    /// <summary>
    /// The caller supplies the version text; nothing here adds a prefix such as "v".
    /// </summary>
    public static string AboutVersion(string version) => Zh ? $"版本 {version}" : $"Version {version}";

    public static string TrayQuit => Zh ? "退出 Welsavio" : "Quit Welsavio";

    public static string TrayScreenshot => Zh ? "截图发给 Welsavio" : "Send screenshot to Welsavio";

    // The annotation window's own buttons (Shell/ScreenshotController.cs). One line each: a toolbar cell is far too small for sentences.
    public static string ScreenshotCopy => Zh ? "复制" : "Copy";

    /// <summary>
    /// Same words as Cancel below, but a separate property, so editing one leaves the other
    /// unchanged.
    /// </summary>
    public static string ScreenshotCancel => Zh ? "取消" : "Cancel";

    public static string ScreenshotSend => Zh ? "发给 Welsavio" : "Send to Welsavio";

    public static string TrayStartRecording => Zh ? "开始录音" : "Start recording";

    public static string TrayStopRecording => Zh ? "停止录音" : "Stop recording";

    public static string TrayPause => Zh ? "暂停录音" : "Pause recording";

    public static string TrayResume => Zh ? "继续录音" : "Resume recording";

    // Tray tooltip -- both strings are kept short.
    public static string TrayTooltipRecording => Zh ? "Welsavio · 正在录音" : "Welsavio · Recording";

    public static string TrayTooltipPaused => Zh ? "Welsavio · 录音已暂停" : "Welsavio · Recording paused";

    // Prompts. The dialog detail text is shown verbatim -- Core never appends a period.
    public static string RecordingFailedTitle => Zh ? "录音没能开始" : "Recording didn't start";

    public static string UploadFailedTitle => Zh ? "录音还没传上去" : "Recording not uploaded yet";

    /// <summary>
    /// This body text has to match behaviour elsewhere: it promises the saved recording will be
    /// uploaded again on the next start.
    /// </summary>
    public static string UploadFailedBody => Zh
        ? "录音已保存在这台电脑上，Welsavio 下次启动时会自动重新上传。"
        : "It's saved on this PC, and Welsavio will upload it again the next time it starts.";

    /// <summary>
    /// The quit and update prompts each come as a title, body and action triple; the action label
    /// names what confirming does, since both end the recording.
    /// </summary>
    public static string QuitWhileRecordingTitle => Zh ? "正在录音，确定要退出 Welsavio 吗？" : "Welsavio is recording. Quit anyway?";

    public static string QuitWhileRecordingBody => Zh
        ? "退出会结束这次录音。已经录下的部分不会丢，下次打开 Welsavio 时会自动上传并生成会议纪要。"
        : "Quitting ends this recording. What's been recorded so far is kept, and will be uploaded and turned into meeting notes the next time you open Welsavio.";

    public static string QuitWhileRecordingAction => Zh ? "结束录音并退出" : "Stop recording and quit";

    public static string UpdateWhileRecordingTitle => Zh ? "正在录音，确定要现在安装更新吗？" : "Welsavio is recording. Install the update now?";

    public static string UpdateWhileRecordingBody => Zh
        ? "安装更新会重启 Welsavio，并结束这次录音。已经录下的部分不会丢，重启后会自动上传并生成会议纪要。"
        : "Installing restarts Welsavio and ends this recording. What's been recorded so far is kept, and will be uploaded and turned into meeting notes after the restart.";

    public static string UpdateWhileRecordingAction => Zh ? "结束录音并安装" : "Stop recording and install";

    public static string Cancel => Zh ? "取消" : "Cancel";

    public static string SavingRecordingTitle => Zh ? "正在保存录音" : "Saving your recording";

    /// <summary>
    /// In English this line leaves out the app name, so it relies on the title above for context.
    /// </summary>
    public static string SavingRecordingBody => Zh ? "处理完就退出。" : "Welsavio will quit when it's done.";

    // Closing the window hides it to the tray.
    public static string StillRunningTitle => Zh ? "Welsavio 还在运行" : "Welsavio is still running";

    public static string StillRunningBody => Zh
        ? "关掉窗口后，Welsavio 留在任务栏右下角的托盘里。要彻底退出，右键托盘图标，选「退出 Welsavio」。"
        : "Closing the window keeps Welsavio in the system tray. To quit, right-click the tray icon and choose Quit Welsavio.";

    // An update is invisible until the next launch, so the user is told when one is ready.
    public static string UpdateReadyTitle => Zh ? "Welsavio 新版本已下载" : "Welsavio update downloaded";

    /// <summary>
    /// The button this text points to is UpdateCardInstall; in both languages its wording ("Install
    /// now" and 立即安装) must stay identical to the wording quoted here.
    /// </summary>
    public static string UpdateReadyBody(string version)
        => Zh ? $"{version} 会在下次打开 Welsavio 时自动安装。想马上更新，打开 Welsavio 点左下角的「立即安装」。" : $"Version {version} installs the next time Welsavio starts. To update now, open Welsavio and click Install now in the bottom-left corner.";

    public static string UpdateCardTitle => Zh ? "有新版本可用" : "New update available";

    public static string UpdateCardInstall => Zh ? "立即安装" : "Install now";

    // Menu-item feedback.
    public static string UpToDate => Zh ? "已经是最新版本" : "You're on the latest version";

    /// <summary>
    /// The version is inserted unchanged, the same way as in the tray restart item.
    /// </summary>
    public static string UpdateDownloading(string version)
        => Zh ? $"正在下载 {version}，下好后会提示你。" : $"Downloading version {version}. Welsavio will let you know when it's ready.";

    /// <summary>
    /// The percent is printed as given with no clamping, so 37 reads "(37%)", and a value past 100
    /// would be shown as it stands.
    /// </summary>
    public static string UpdateStillDownloading(int percent)
        => Zh ? $"新版本正在下载（{percent}%），下好后会提示你。" : $"The update is downloading ({percent}%). Welsavio will let you know when it's ready.";

    /// <summary>
    /// The English line says "Already", which the Chinese line does not, so it is worded for a
    /// second request made while a check is still in progress.
    /// </summary>
    public static string UpdateStillChecking => Zh ? "正在检查更新…" : "Already checking for updates…";

    public static string UpdateCheckFailed
        => Zh ? "暂时检查不了更新，稍后会自动再试。" : "Couldn't check for updates. Welsavio will try again later.";

    // The pill mirrors what the browser recorder's pill shows.
    public static PillText Pill => Zh
        ? new("回到 Welsavio", "暂停", "继续", "停止录音", "拖动")
        : new("Back to Welsavio", "Pause", "Resume", "Stop recording", "Drag to move");

    // Record-prompt notification.
    public static string MeetingDetected => Zh ? "检测到会议" : "Meeting detected";
    /// <summary>
    /// These one-word labels fill the meeting notification's buttons and timing line, so they are
    /// kept short.
    /// </summary>
    public static string RecordAction => Zh ? "录音" : "Record";
    public static string JoinAction => Zh ? "开始会议" : "Join";
    public static string Dismiss => Zh ? "忽略" : "Dismiss";
    public static string StartingSoon => Zh ? "即将开始" : "Starting soon";
    public static string Started => Zh ? "已开始" : "Started";

    // Toast body.
    public static string MeetingTakeNotes => Zh ? "要我帮你记下这场会议吗？" : "Want me to take notes on this one?";

    // Desktop pet.
    public static string TrayShowPet => Zh ? "显示桌面宠物" : "Show desktop pet";
    /// <summary>
    /// Hide goes here and Show sits among the tray strings above, so the two halves of the pet's
    /// visibility toggle live in different groups.
    /// </summary>
    public static string PetHide => Zh ? "隐藏桌面宠物" : "Hide desktop pet";
    public static string PetNewChat => Zh ? "新对话" : "New chat";
    public static string PetDictate => Zh ? "语音输入" : "Dictate";
    public static string PetRecordMeeting => Zh ? "录制会议" : "Record a meeting";
    /// <summary>
    /// A shorter alternative to PetRecordMeeting, for places too narrow for the full phrase; in
    /// English it reads the same as RecordAction.
    /// </summary>
    public static string PetRecordShort => Zh ? "录会议" : "Record";
    public static string PetExpand => Zh ? "展开" : "Expand";
    public static string PetCollapse => Zh ? "收起" : "Collapse";
    public static string PetThinking => Zh ? "正在思考…" : "Thinking…";
    public static string PetYourAttachment => Zh ? "你发的附件" : "Your attachment";

    /// <summary>
    /// Each of these pet status lines ends by inviting a click, since clicking the bubble is how
    /// the user reaches the reply or retries the send.
    /// </summary>
    public static string PetReplyReady => Zh ? "回复好了，点开看看" : "The reply is ready — open it to see";
    public static string PetReplyFailed => Zh ? "这次没能回复，点开看看" : "Couldn't reply this time — open to see";
    public static string PetStillWorking => Zh ? "还在处理，点开看看" : "Still working on it — open to see";
    public static string PetSendFailed => Zh ? "没发出去，点这里重试" : "Didn't send — click to try again";
    /// <summary>
    /// Fallback title, including its parentheses, for an item that has no title of its own.
    /// </summary>
    public static string Untitled => Zh ? "(无标题)" : "(Untitled)";

    /// <summary>The one place a LoginError becomes words.</summary>
    public static string For(LoginError error) => error switch
    {
        LoginError.InvalidResponse => Zh ? "登录返回的信息不完整，请重试。" : "Sign-in returned an invalid response. Please try again.",
        LoginError.StateMismatch => Zh ? "这次登录没能通过校验，请重试。" : "Sign-in could not be verified. Please try again.",
        LoginError.LinkExpired => Zh ? "这个登录链接已经失效，请重新登录。" : "That sign-in link expired. Please try again.",
        LoginError.ExchangeFailed => Zh ? "登录没能完成，请重试。" : "Couldn't finish signing in. Please try again.",
        _ => "",
    };

    /// <summary>What the pill tray reads -- built by the shell, not by Core, because Core must not know what it looks like.</summary>
    internal sealed record PillText(string BackToApp, string Pause, string Resume, string Stop, string Drag);

}
