namespace PdfAnnotator.PageEdit;

/// <summary>页面管理里「提取」的三种方式。</summary>
public enum PageExtractMode
{
    /// <summary>所选页合成一个 PDF</summary>
    SinglePdf,
    /// <summary>每页一个 PDF</summary>
    PdfPerPage,
    /// <summary>每页一张图片</summary>
    ImagePerPage,
}
