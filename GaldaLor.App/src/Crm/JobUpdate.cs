/*
 * Immutable record of six strings describing one job update; instances compare by value.
 */
using System.Text.Json;

namespace GaldaLor.App.Crm;

public sealed record JobUpdate(
    string Source, string JobId, string Type,
    string Stage, string Signer, string ErrorMessage);
