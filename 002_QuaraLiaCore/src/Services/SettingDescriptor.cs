using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Beschreibt eine einzelne Einstellung des settable Schemas.
///
/// Die Tabelle ist die EINZIGE Wahrheit des settable Schemas: Liste, Readback,
/// Bereichsvalidierung, Secret-Maskierung, Denylist-Prüfung und Inventar-Ausgabe
/// werden alle genau hieraus abgeleitet. Es gibt bewusst keine zweite,
/// handgepflegte Key-Benennung (Plan 20260718-154607).
///
/// Deklaration statt Reflektion: Kandidat 1 mutiert ausschließlich über dieses
/// settable Schema. Nicht deklarierte Felder sind per Konstruktion unerreichbar,
/// weil es keinen generischen String-zu-Feld-Pfad gibt.
/// </summary>
/// <param name="Key">Vollpfad der Einstellung, z. B. "workflow.autoMode".</param>
/// <param name="ClrTypeName">Name des CLR-Typs (für das Inventar).</param>
/// <param name="Getter">Liest den aktuellen Wert. Dient zugleich dem Readback.</param>
/// <param name="Setter">
/// Schreibt einen bereits typgerecht konvertierten Wert. Bereichsvalidierung
/// findet in <see cref="Validator"/> statt, nicht hier.
/// </param>
/// <param name="Settable">
/// false = Getter vorhanden, Setter nicht. Kandidat 1 kann solche Felder weder
/// verwalten noch setzen; das Inventar nennt sie und die Deny-Datei schließt sie aus.
/// </param>
/// <param name="IsSecret">Readback maskiert den Wert, wenn gesetzt.</param>
/// <param name="DenyReason">nicht leer = dauerhaft von Kandidat 1 ausgeschlossen.</param>
/// <param name="Validator">
/// Nimmt einen Wert entgegen und gibt einen Fehlertext zurück (null = gültig).
/// Wird vor jedem Schreibvorgang aufgerufen.
/// </param>
public sealed record SettingDescriptor(
    string Key,
    string ClrTypeName,
    Func<AppSettings, object> Getter,
    Action<AppSettings, object> Setter,
    bool Settable,
    bool IsSecret,
    string DenyReason = null,
    Func<object, string> Validator = null);
