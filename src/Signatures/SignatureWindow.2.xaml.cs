/*
 * Shows one card per signature under a one-line summary of the whole batch. Each card combines the
 * SignatureStatus verdicts with signer details, times and the certification note, and may offer
 * buttons to open the signed revision or the certificate. Opening a revision reads the current PDF
 * and writes the truncated copy under the temp folder. It then stores that path in RevisionToOpen
 * and sets DialogResult to true, leaving the caller to open the file. Certificate viewing exports
 * a temp .cer and hands it to the shell, and a failure in either action shows a themed warning.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Signatures;

public partial class SignatureWindow : Window
{
    /// <summary>
    /// OpenRevision rereads the file from this path at click time instead of using bytes held from
    /// when the dialog opened.
    /// </summary>
    private readonly string _pdfPath;

    /// <summary>用户选了"打开签名时的版本"时，由调用方去打开这个临时文件。</summary>
    public string? RevisionToOpen { get; private set; }

    public SignatureWindow(string pdfPath, IReadOnlyList<PdfSignatureInfo> signatures)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        _pdfPath = pdfPath;

        // The summary uses Overall for the whole list, so an empty list shows the "cannot verify"
        // wording.
        SummaryText.Text = Loc.F("「{0}」：{1}", System.IO.Path.GetFileName(pdfPath), SignatureStatus.Overall(signatures).Text);

        // Ascending SignedLength puts signatures that cover less of the file first.
        foreach (var s in signatures.OrderBy(s => s.SignedLength))
            CardsPanel.Children.Add(Card(s));
    }

    /// <summary>
    /// Text defaults to the secondary color; brushes and the font size come from this window's
    /// resources so they follow the active theme.
    /// </summary>
    private TextBlock Line(string text, bool secondary = true, bool bold = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0),
        FontSize = (double)FindResource("FontSizeBody"),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = (Brush)FindResource(secondary ? "SecondaryTextColor" : "TextColor"),
    };

    private FrameworkElement Card(PdfSignatureInfo s)
    {
        // The card level starts from the integrity verdict, and identity may downgrade it just
        // below.
        var (level, integrity) = SignatureStatus.Integrity(s);
        var (confirmed, identity) = SignatureStatus.Identity(s);
        // 文件没被动过但身份没确认：绿盾牌会让读者以为"签名可信"。把盾牌换成"待确认"。
        if (level == SignatureLevel.Good && !confirmed)
            level = SignatureLevel.IdentityUnknown;

        var panel = new StackPanel();

        // —— 标题行：图标 + 签名人
        var header = new DockPanel();
        // XAML 里不写 Fill——Brushes.Black 不取主题色，深色模式下图标会变黑。
        var icon = new System.Windows.Shapes.Path
        {
            Data = SignatureStatus.Icon(level),
            Stroke = SignatureStatus.Color(level, this),
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 18, Height = 18,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(icon);

        // A document timestamp is labelled with its authority; null names fall back to localized
        // placeholders, and the organization is appended only when present.
        var who = s.IsDocumentTimestamp
            ? Loc.F("文档时间戳（{0}）", s.SignerName ?? Loc.T("未知机构"))
            : (s.SignerName ?? Loc.T("未知签名人")) + (s.Organization != null ? Loc.F("（{0}）", s.Organization) : "");
        var whoText = Line(who, secondary: false, bold: true);
        // Line's default top margin is cleared so the name lines up with the icon in the header.
        whoText.Margin = new Thickness(0);
        whoText.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(whoText);
        panel.Children.Add(header);

        // —— 验证结论
        panel.Children.Add(Line(integrity, secondary: false));
        panel.Children.Add(Line(identity));

        // An email line is shown only for ordinary signatures, never for document timestamps.
        if (s.Email != null && !s.IsDocumentTimestamp)
            panel.Children.Add(Line(Loc.F("邮箱：{0}", s.Email)));

        // 把可信时间戳给出的时间和签名人电脑上的时间分开写。文档时间戳的签名值
        // 签的是时间戳那一串字节，里面的时间就是签名时间，不需要再问签名人电脑。
        if (s.TimestampTime is { } tt)
            panel.Children.Add(Line(Loc.F("签名时间：{0}（可信时间戳，{1}）", tt.ToString("yyyy-MM-dd HH:mm:ss"), s.TimestampAuthority ?? "")));
        else if (s.ClaimedTime is { } ct)
            panel.Children.Add(Line(Loc.F("签名时间：{0}（签名人电脑上的时间，不能作为证明）", ct.ToString("yyyy-MM-dd HH:mm:ss"))));
        if (s.Reason != null) panel.Children.Add(Line(Loc.F("原因：{0}", s.Reason)));

        var mdp = SignatureStatus.DocMdpText(s.DocMdp);
        // DocMdpText returns an empty string for values other than 1 to 3, and no line is added in
        // that case.
        if (mdp is { Length: > 0 }) panel.Children.Add(Line(mdp));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };

        // The revision button appears only when later bytes follow this signature and its signed
        // length is known; otherwise the current file already is the signed state.
        if (!s.CoversWholeFile && s.SignedLength > 0)
        {
            var revision = new Button
            {
                Content = Loc.T("打开签名时的版本"),
                Style = (Style)FindResource("LearnSecondaryButton"),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = Loc.T("把文件截到这个签名覆盖的位置，就是签名那一刻的样子；和现在的对照着看"),
            };
            revision.Click += (_, _) => OpenRevision(s);
            buttons.Children.Add(revision);
        }

        if (s.Certificate != null)
        {
            var cert = new Button
            {
                Content = Loc.T("查看证书"),
                Style = (Style)FindResource("LearnSecondaryButton"),
                ToolTip = Loc.T("用 Windows 的证书窗口查看签发机构、有效期和证书路径"),
            };
            cert.Click += (_, _) => ShowCertificate(s.Certificate);
            buttons.Children.Add(cert);
        }

        // The button row is added only when it holds at least one button, so no empty 10-pixel gap
        // is left.
        if (buttons.Children.Count > 0) panel.Children.Add(buttons);

        return new Border
        {
            Child = panel,
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Background = (Brush)FindResource("SurfaceColor"),
            BorderBrush = (Brush)FindResource("BorderColor"),
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)FindResource("RadiusLarge"),
        };
    }

    /// <summary>
    /// 取出签名时的那份文件交给调用方打开。
    /// 写到临时目录而不是源文件旁边——不改动用户的文件夹。
    /// </summary>
    private void OpenRevision(PdfSignatureInfo s)
    {
        try
        {
            // 从资源管理器拖来的文件可能独占
            byte[] bytes;
            // FileShare.ReadWrite | Delete lets the read succeed while another process still has
            // the file open for writing or deletion.
            using (var fs = new FileStream(_pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                bytes = new byte[fs.Length];
                // ReadExactly throws if fewer bytes arrive than Length reported, and the catch
                // below turns that into a warning.
                fs.ReadExactly(bytes);
            }

            var dir = Path.Combine(Path.GetTempPath(), "OrchidNote", "signed-versions");
            Directory.CreateDirectory(dir);
            var baseName = Path.GetFileNameWithoutExtension(_pdfPath);
            // Without a signer name, the 1-based ordinal from Index names the copy, e.g. Index 0
            // becomes "第 1 个签名".
            var who = s.SignerName ?? Loc.F("第 {0} 个签名", s.Index + 1);
            // The same file and signer always give the same path, so WriteAllBytes overwrites an
            // earlier export.
            var out_ = Path.Combine(dir, Loc.F("{0}（{1} 签名时的版本）.pdf", baseName, Sanitize(who)));
            File.WriteAllBytes(out_, PdfSignatureVerifier.SignedRevision(bytes, s));

            RevisionToOpen = out_;
            // Setting DialogResult closes a window shown with ShowDialog; the caller then reads
            // RevisionToOpen.
            DialogResult = true;
        }
        catch (System.Exception ex)
        {
            ThemedMessageBox.Show(this, Loc.F("取不出签名时的版本：{0}", ex.Message),
                Loc.T("数字签名"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Invalid file-name characters become underscores, and names over 40 characters keep only
        // their first 40.
        return s.Length > 40 ? s[..40] : s;
    }

    /// <summary>用 Windows 自己的证书窗口看证书——签发机构、有效期、证书路径一应俱全。</summary>
    private void ShowCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        try
        {
            // 证书窗口要的是文件。写到临时目录。
            var dir = Path.Combine(Path.GetTempPath(), "OrchidNote", "certs");
            Directory.CreateDirectory(dir);
            // Naming the file by thumbprint makes repeated views of one certificate reuse a single
            // file.
            var file = Path.Combine(dir, cert.Thumbprint + ".cer");
            File.WriteAllBytes(file, cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
            // Windows 认一个 .cer 的默认动作就是开证书窗口。
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            ThemedMessageBox.Show(this, Loc.F("打不开证书：{0}", ex.Message),
                Loc.T("数字签名"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
