/*
 * Declares a positional record, so two instances compare equal whenever their Label strings match.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorvaRo.ViewModels;

public sealed record OptionItem(string Label);
