/*
 * Declares a positional record, so two instances compare equal whenever their Label strings match.
 */

namespace TorvaRo.ViewModels;

public sealed record OptionItem(string Label);
