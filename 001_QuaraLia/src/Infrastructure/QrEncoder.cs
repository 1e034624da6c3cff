using QRCoder;

namespace QuaraLia.Infrastructure;

/// <summary>
/// Encodes text as a QR code module matrix (true = dark), quiet zone included, for the remote
/// access window to paint. Built on the QRCoder package.
/// </summary>
public static class QrEncoder
{
    public static bool[,] Encode(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var rows = data.ModuleMatrix;
        var matrix = new bool[rows.Count, rows.Count];
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows.Count; c++)
                matrix[r, c] = rows[r][c];
        return matrix;
    }
}
