/*
 * Lists the recognition languages; English picks the Latin recognizer, and the others pick the
 * Chinese one.
 */
namespace BriraTec.Modules.Ocr;

/// <summary>识别语言。</summary>
public enum OcrLanguage
{
    Chinese = 0,
    English = 1,
    Mixed = 2
}
