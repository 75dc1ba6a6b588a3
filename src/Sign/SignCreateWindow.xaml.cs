/*
 * Lets the user make a signature or seal either by drawing on an ink pad or by picking an image
 * whose background is removed, then stores the result through SignLibrary. Every control handler
 * first checks _ready, so events raised while the XAML loads do nothing until the constructor
 * finishes. Each change to tabs, colour, strength, strokes or width calls UpdateClear and
 * UpdateSave, which decide whether the Clear and Save buttons appear. Saving turns either the
 * strokes or the cut-out image into PNG bytes, sets Created and closes the window with a true
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PdfAnnotator.Localization;
using PdfAnnotator.ObjectEdit;

namespace PdfAnnotator.Sign
{
    /// <summary>
    /// 新建签名 / 印章：手写或选图片去底，保存进 <see cref="SignLibrary"/>。
    /// </summary>
    public partial class SignCreateWindow : CardWindow
    {
        /// <summary>
        /// _photo is the picked source image. _cutout is that image after background removal,
        /// rebuilt from _photo on every option change, and null when removal failed.
        /// </summary>
        private BitmapSource? _photo;
        private BitmapSource? _cutout;
        /// <summary>
        /// Set once the user types in the width box, so kind changes no longer replace the typed
        /// width with the default.
        /// </summary>
        private bool _widthEdited;
        private readonly bool _ready;

        /// <summary>保存成功后的新签名。</summary>
        public SignItem? Created { get; private set; }

        /// <param name="seal">false = 签名；true = 先切到印章打开</param>
        public SignCreateWindow(bool seal = false)
        {
            InitializeComponent();
            // Set only after InitializeComponent, because radio buttons checked in XAML raise
            // their Checked handlers before the named controls all exist.
            _ready = true;

            Pad.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = InkColor(),
                Width = 3.2,
                Height = 3.2,
                FitToCurve = true,
                IgnorePressure = false,
            };

            WidthBox.TextChanged += (_, _) =>
            {
                // Only edits made while the box has keyboard focus count as the user's own; the
                // width that UpdateWidthDefault writes into the box does not.
                if (WidthBox.IsKeyboardFocusWithin) _widthEdited = true;
                UpdateSave();
            };

            if (seal)
            {
                // Checking these raises SourceTab_Checked and Kind_Checked, which switch the
                // panels and the default width to the seal layout.
                ImageTab.IsChecked = true;
                KindSeal.IsChecked = true;
            }
            UpdateWidthDefault();
            UpdateClear();
            UpdateSave();
        }

        /// <summary>当前在"写 / 画"还是"选图片"。</summary>
        private bool IsDraw => DrawTab.IsChecked.GetValueOrDefault();
        /// <summary>
        /// Drawing always makes a signature; only the image source honours the kind radio buttons.
        /// </summary>
        private SignKind Kind => IsDraw || KindSignature.IsChecked.GetValueOrDefault() ? SignKind.Signature : SignKind.Seal;

        private Color InkColor()
        {
            if (ColorBlue.IsChecked.GetValueOrDefault()) return Color.FromRgb(0x1d, 0x3f, 0x9a);
            if (ColorRed.IsChecked.GetValueOrDefault()) return Color.FromRgb(0xd0, 0x20, 0x2a);
            return Color.FromRgb(0x1a, 0x1a, 0x1a);
        }

        // ── 条目切换 ───────────────────────────────────────
        private void SourceTab_Checked(object sender, RoutedEventArgs e)
        {
            // Handles only ink and image tabs.
            if (!_ready) return;
            bool draw = IsDraw;
            DrawPanel.Visibility = draw ? Visibility.Visible : Visibility.Collapsed;
            ImagePanel.Visibility = draw ? Visibility.Collapsed : Visibility.Visible;
            ImageNote.Visibility = draw ? Visibility.Collapsed : Visibility.Visible;
            foreach (var row in new FrameworkElement[] { KindLabel, KindRow, StrengthLabel, StrengthRow, OriginalColorTrack })
                row.Visibility = draw ? Visibility.Collapsed : Visibility.Visible;
            // Keeping the original colour has no meaning for pen strokes, so drawing falls back to
            // black.
            if (draw) { if (ColorOriginal.IsChecked.GetValueOrDefault()) ColorBlack.IsChecked = true; }
            // A fresh image source starts with its original colours kept; an image that is already
            // loaded keeps whatever colour choice it has.
            if (!draw && _photo == null) ColorOriginal.IsChecked = true;
            UpdateClear();
            UpdateWidthDefault();
            UpdateSave();
        }

        private void Kind_Checked(object sender, RoutedEventArgs e)
        {
            if (_ready) UpdateWidthDefault();
        }

        private void UpdateWidthDefault()
        {
            if (_widthEdited || !_ready) return;
            // Writes a whole number, e.g. 42 for a seal and 40 for a signature, with invariant
            // digits so WidthMm can parse it back.
            WidthBox.Text = SignLibrary.DefaultWidthMm(Kind).ToString("0", CultureInfo.InvariantCulture);
        }

        // ── 颜色 ──────────────────────────────────────────
        private void Color_Checked(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            var c = InkColor();
            Pad.DefaultDrawingAttributes.Color = c;
            // Recolours strokes already drawn as well as future ones, then re-runs the background
            // removal so an image preview follows the same colour.
            foreach (var s in Pad.Strokes) s.DrawingAttributes.Color = c;
            ImageOption_Changed(sender, e);
        }

        // ── 画板 ──────────────────────────────────────────
        private void Pad_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            DrawHint.Visibility = Visibility.Collapsed;
            UpdateClear();
            UpdateSave();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (IsDraw)
            {
                Pad.Strokes.Clear();
                DrawHint.Visibility = Visibility.Visible;
            }
            else
            {
                _photo = null;
                _cutout = null;
                Preview.Source = null;
                // Clearing an image brings back the pick button, which LoadPhoto hides.
                PickButton.Visibility = Visibility.Visible;
            }
            UpdateClear();
            UpdateSave();
        }

        private void UpdateClear()
        {
            if (!_ready) return;
            bool has = IsDraw ? Pad.Strokes.Count > 0 : _photo != null;
            ClearButton.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── 选图片（本地 → 去底 → 预览 → 保存入库）──
        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Loc.T("选择签名或印章图片"),
                Filter = Loc.T("图片") + "|" + string.Join(";", ObjectEditSession.ImageExtensions.Select(x => "*" + x)),
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole file inside EndInit, so read errors are caught here and
                // the file is not held open afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(dlg.FileName);
                bmp.EndInit();
                // Freezing makes the bitmap read-only so it can be shared freely.
                bmp.Freeze();
                LoadPhoto(bmp);
            }
            catch (Exception ex)
            {
                Logger.Log("[签名] 读图片失败: " + ex.Message);
                ThemedMessageBox.Show(this, Loc.F("无法读取图片「{0}」", Path.GetFileName(dlg.FileName)),
                    Loc.T("新建签名"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>由"选图片"按钮或外部入口注入图源。</summary>
        public void LoadPhoto(BitmapSource photo)
        {
            _photo = photo;
            PickButton.Visibility = Visibility.Collapsed;
            // Builds the first cut-out and preview at once with the current strength and colour
            // options.
            ImageOption_Changed(this, new RoutedEventArgs());
            UpdateClear();
        }

        /// <summary>去底强度 / 纸墨色任一变化 → 同一源重新去底。</summary>
        private void ImageOption_Changed(object sender, RoutedEventArgs e)
        {
            // Runs once an image is loaded.
            if (_photo == null || !_ready) return;
            // Light, strong and medium (the fallback) map to 0.2, 0.8 and 0.5.
            double strength = StrengthLight.IsChecked.GetValueOrDefault() ? 0.2
                : StrengthStrong.IsChecked.GetValueOrDefault() ? 0.8 : 0.5;
            // Null keeps the picture's own colours; otherwise the remaining ink is painted in the
            // chosen pen colour.
            var keep = ColorOriginal.IsChecked.GetValueOrDefault() ? null : (Color?)InkColor();
            try
            {
                _cutout = InkCutout.Cutout(_photo, strength, keep);
            }
            catch (Exception ex)
            {
                Logger.Log("[签名] 去底失败: " + ex.Message);
                // A failed removal clears the preview, and UpdateSave then keeps Save disabled.
                _cutout = null;
            }
            Preview.Source = _cutout;
            UpdateSave();
        }

        // ── 宽度 ──────────────────────────────────────────
        private void WidthBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only digits and dots get through typing; text pasted in is not filtered here, so
            // WidthMm still checks the whole value.
            e.Handled = !e.Text.All(ch => char.IsDigit(ch) || ch == '.');
        }

        /// <summary>5–200 mm，非法或越界不可保存。</summary>
        private double? WidthMm =>
            double.TryParse(WidthBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                && w >= 5 && w <= 200 ? w : null;

        /// <summary>
        /// Save needs content and a valid width: e.g. "4.5" is below 5 and "250" above 200, so both
        /// disable it, while "40" enables it once there are strokes or a cut-out.
        /// </summary>
        private void UpdateSave()
        {
            if (!_ready) return;
            bool hasInk = IsDraw ? Pad.Strokes.Count > 0 : _cutout != null;
            SaveButton.IsEnabled = hasInk && WidthMm != null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (WidthMm is not double w) return;
            // Strokes are rendered to a bitmap only at save time; the image path reuses the
            // cut-out shown in the preview.
            BitmapSource? src = IsDraw ? InkCutout.RenderStrokes(Pad.Strokes, 4) : _cutout;
            if (src == null) return;
            try
            {
                Created = SignLibrary.Add(InkCutout.EncodePng(src), Kind, w);
                // Setting DialogResult closes the dialog, and Created is already set for the
                // caller to read.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Log($"[签名] 保存失败: {ex}");
                ThemedMessageBox.ShowProblem(this, Loc.T("签名没能保存，可以再试一次。"), ex.ToString());
            }
        }
    }
}
