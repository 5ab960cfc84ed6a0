using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace Obdatra.Launcher.Engine;

/// <summary>
/// Reads a signed document so that it has one reading only: strict JSON in valid UTF-8 with no
/// byte-order mark, comments, trailing commas, trailing content or repeated property names.
/// </summary>
public static class Canonical
{
    public static JsonNode? Parse(byte[] bytes, int maxBytes)
    {
        if (bytes.Length > maxBytes)
        {
            throw new UpdateException("DOCUMENT_SIZE", "Belge boyut sınırını aşıyor.");
        }

        // The reader would turn invalid UTF-8 inside a string into U+FFFD, so it is refused first.
        if (!Utf8.IsValid(bytes))
        {
            throw new UpdateException("DOCUMENT_FORMAT", "Belge geçerli UTF-8 değil.");
        }

        try
        {
            return JsonNode.Parse(bytes, documentOptions: new JsonDocumentOptions { AllowDuplicateProperties = false });
        }
        catch (JsonException)
        {
            throw new UpdateException("DOCUMENT_FORMAT", "Belge katı JSON değil veya bir alan yineleniyor.");
        }
    }
}
