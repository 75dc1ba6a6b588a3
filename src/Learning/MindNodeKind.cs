namespace PdfAnnotator.Learning;

/// <summary>思维导图节点的种类：全书根、章节、要点、图片。</summary>
public enum MindNodeKind
{
    Book,
    Chapter,
    Topic,
    Image,
}
