/*
 * Carries an installed flag and an executable path as one value-equal record.
 */
namespace QuaraLia.Services;

public record DependencyStatus(
    bool IsInstalled,
    string ExePath);
