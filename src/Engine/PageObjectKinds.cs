/*
 * Declares the app's coarse kinds of page object and a mirror of PDFium's page-object type codes,
 * whose explicit values follow the native constants.
 */
namespace PdfAnnotator.Engine;

/// <summary>页面对象的种类（编辑层按它分文字、图形、图片、表单对象）。</summary>
public enum PageObjectKind { Other, Text, Path, Image, Form }

/// <summary>FPDFPageObj_GetType 的返回值（fpdf_edit.h 的 FPDF_PAGEOBJ_*）。</summary>
public enum FpdfPageObjType
{
    FPDF_PAGEOBJ_UNKNOWN = 0,
    FPDF_PAGEOBJ_TEXT = 1,
    FPDF_PAGEOBJ_PATH = 2,
    FPDF_PAGEOBJ_IMAGE = 3,
    FPDF_PAGEOBJ_SHADING = 4,
    FPDF_PAGEOBJ_FORM = 5,
}
