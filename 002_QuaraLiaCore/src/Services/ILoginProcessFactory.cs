namespace QuaraLia.Core.Services;

/// <summary>Creates login processes; the browser stub path is handed to the CLI as its BROWSER.</summary>
public interface ILoginProcessFactory
{
    ILoginProcess Create(string browserStubPath);
}
