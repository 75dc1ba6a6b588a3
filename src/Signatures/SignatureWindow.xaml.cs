/*
 * Shows each signature of a PDF as a card with its status, signer, time, reason and certification,
 * oldest signature first, under a one-line summary for the whole file. A card can offer two
 * actions. One extracts the signed revision to a temporary file, stores its path in RevisionToOpen
 * and closes with DialogResult true so the caller can open it. The other exports the certificate
 * and hands it to the shell. If either action fails, a warning box appears and the dialog stays
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Signatures;

/// <summary>文件签过几个名，各是谁、有没有被动过，让人看得明白并能动手处理。</summary>
public partial class SignatureWindow : Window
{
    public SignatureWindow(string pdfPath, IReadOnlyList<PdfSignatureInfo> signatures)
    {
        InitializeComponent();
        _pdfPath = pdfPath;
        WindowChromeHelper.Attach(this);

        // The summary uses Overall over all signatures, while each card below grades its own
        // signature.
        SummaryText.Text = Loc.F("「{0}」：{1}", Path.GetFileName(pdfPath), SignatureStatus.Overall(signatures).Text);

        // 先签的在前
        foreach (var s in signatures.OrderBy(x => x.SignedLength))
            CardsPanel.Children.Add(Card(s));
    }

    private readonly string _pdfPath;

    /// <summary>看过签名时的版本之后要打开的文件；null 表示只是看了看。</summary>
    public string? RevisionToOpen { get; private set; }

    /// <summary>
    /// Fonts and colors come from the window's resources, so a card built before the window is
    /// shown still picks up the theme.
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
        // Status text comes from Integrity and trust wording from Identity, and the card combines
        // them into one level for the icon and its color.
        var (level, text) = SignatureStatus.Integrity(s);
        // 身份未确认只降低"签名有效"这一级，不盖过别的级别。
        var (known, trust) = SignatureStatus.Identity(s);
        if (level == SignatureLevel.Good && !known) level = SignatureLevel.IdentityUnknown;

        var stack = new StackPanel();

        // 标题行：图标 + 签名人
        var head = new DockPanel();
        var icon = new System.Windows.Shapes.Path
        {
            Data = SignatureStatus.Icon(level),
            Stroke = SignatureStatus.Color(level, this),
            StrokeThickness = 2.0,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 21,
            Height = 21,
            Margin = new Thickness(-1.5, -1.5, 6.5, -1.5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        head.Children.Add(icon);
        // 文档时间戳的签名人是时间戳机构
        var title = Line(s.IsDocumentTimestamp
                ? Loc.F("文档时间戳（{0}）", s.SignerName ?? Loc.T("未知机构"))
                : (s.SignerName ?? Loc.T("未知签名人"))
                  + (s.Organization != null ? Loc.F("（{0}）", s.Organization) : ""),
            false, true);
        title.Margin = new Thickness(0);
        title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(title);
        stack.Children.Add(head);

        // The status line uses the primary text color and the trust line the secondary one.
        stack.Children.Add(Line(text, false));
        stack.Children.Add(Line(trust));
        // Email is left out for document timestamps, whose signer is the timestamp authority.
        if (s.Email != null && !s.IsDocumentTimestamp)
            stack.Children.Add(Line(Loc.F("邮箱：{0}", s.Email)));

        // 有可信时间戳就用它；否则只有签名人电脑上的时间。
        if (s.TimestampTime is { } ts)
            stack.Children.Add(Line(Loc.F("签名时间：{0}（可信时间戳，{1}）", ts.ToString("yyyy-MM-dd HH:mm:ss"), s.TimestampAuthority ?? "")));
        else if (s.ClaimedTime is { } ct)
            stack.Children.Add(Line(Loc.F("签名时间：{0}（取自签名人电脑，不具证明效力）", ct.ToString("yyyy-MM-dd HH:mm:ss"))));
        if (s.Reason != null) stack.Children.Add(Line(Loc.F("原因：{0}", s.Reason)));
        var mdp = SignatureStatus.DocMdpText(s.DocMdp);
        if (mdp.Length > 0) stack.Children.Add(Line(mdp));

        // 签名覆盖整个文件时，签名时的版本就是当前文件，不用这按钮。
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // The revision button is added only when something follows the signature and a positive
        // signed length is recorded.
        if (!s.CoversWholeFile && s.SignedLength > 0)
        {
            var b = new Button
            {
                Content = Loc.T("打开签名时的版本"),
                Style = (Style)FindResource("LearnSecondaryButton"),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = Loc.T("查看签名时的文档版本，并与当前版本对照"),
            };
            // The lambda captures this card's signature, so each button extracts its own revision.
            b.Click += (_, _) => OpenRevision(s);
            actions.Children.Add(b);
        }
        if (s.Certificate != null)
        {
            // 导出一个 .cer 让系统用它自己的证书窗口打开
            var b = new Button
            {
                Content = Loc.T("查看证书"),
                Style = (Style)FindResource("LearnSecondaryButton"),
                ToolTip = Loc.T("在 Windows 证书窗口中查看签发机构、有效期和证书路径"),
            };
            b.Click += (_, _) => ShowCertificate(s.Certificate);
            actions.Children.Add(b);
        }
        if (actions.Children.Count > 0) stack.Children.Add(actions);

        return new Border
        {
            Child = stack,
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Background = (Brush)FindResource("SurfaceColor"),
            BorderBrush = (Brush)FindResource("BorderColor"),
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)FindResource("RadiusLarge"),
        };
    }

    private void OpenRevision(PdfSignatureInfo s)
    {
        try
        {
            // 文件被别的程序开着也要读得出来
            byte[] file;
            // The whole file is read into memory, and ReadExactly throws if the stream yields
            // fewer bytes than Length reported.
            using (var stream = new FileStream(_pdfPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                file = new byte[stream.Length];
                stream.ReadExactly(file);
            }
            // 放在用户临时目录里独立的子目录下，文件名里带签名人。
            var dir = Path.Combine(Path.GetTempPath(), "OrchidNote", "signed-versions");
            Directory.CreateDirectory(dir);
            var baseName = Path.GetFileNameWithoutExtension(_pdfPath);
            var signer = s.SignerName ?? Loc.F("第 {0} 个签名", s.Index + 1);
            // WriteAllBytes overwrites, so re-extracting for the same signer replaces the earlier
            // file. Example: an unnamed first signature of report.pdf uses the label for signature
            // 1.
            var target = Path.Combine(dir, Loc.F("{0}（{1} 签名时的版本）.pdf", baseName, Sanitize(signer)));
            File.WriteAllBytes(target, PdfSignatureVerifier.SignedRevision(file, s));
            RevisionToOpen = target;
            // RevisionToOpen is set before DialogResult, which closes the dialog, so the caller
            // reads it after ShowDialog returns.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            ThemedMessageBox.Show(this, Loc.F("取不出签名时的版本：{0}", exception.Message), Loc.T("数字签名"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore, then cuts to 40 characters; a
    /// 55-character signer name keeps only its first 40.
    /// </summary>
    private static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length <= 40 ? s : s[..40];
    }

    private void ShowCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "OrchidNote", "certs");
            Directory.CreateDirectory(dir);
            // Naming by thumbprint means the same certificate always reuses the same file.
            var path = Path.Combine(dir, cert.Thumbprint + ".cer");
            File.WriteAllBytes(path, cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
            // Shell execution opens the .cer file with whatever handler the system associates with
            // it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(this, Loc.F("打不开证书：{0}", ex.Message), Loc.T("数字签名"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Closing this way never sets RevisionToOpen, so it stays null and the caller treats the visit
    /// as view-only.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
