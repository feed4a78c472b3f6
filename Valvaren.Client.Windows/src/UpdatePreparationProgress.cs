/*
 * Update-preparation status message; by default, progress is indeterminate with no percentage.
 */
namespace Valvaren.Client.Windows;

internal sealed record UpdatePreparationProgress(
    string Message,
    bool IsIndeterminate = true,
    double? ProgressPercent = null);
