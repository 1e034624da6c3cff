namespace QuaraLia.ViewModels;

// Record type for the view's computed per-tab state (UI mapping layer — not a Core model).
public sealed record StripStateView(string Label, StripAction[] Actions);
