namespace PdfAnnotator.ScreenshotLine;

/// <summary>晾图架上一张图的菜单动作，交给外壳（ScreenshotLineHost.OnAction）分发。</summary>
public enum LineAction { AskAi, Ocr, NewPdf, AllToPdf, Pin }

/// <summary>框选截图之后选的去处（LineCapture 交给回调）。</summary>
public enum CaptureAction { Done, AskAi, Ocr, Pin, Copy }
