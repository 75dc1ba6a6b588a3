namespace PdfAnnotator.Printing;

/// <summary>缩放：适应可打印区 / 实际大小 / 只缩不放 / 自定义百分比。</summary>
public enum PrintScaleMode { Fit, Actual, Shrink, Custom }

/// <summary>方向：随页 / 竖排 / 横排。</summary>
public enum PrintOrientation { Auto, Portrait, Landscape }
