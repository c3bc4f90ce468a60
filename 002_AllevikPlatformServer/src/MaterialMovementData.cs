namespace Allevik.Platform.Server;

/// <summary>
/// Configuration/material-movement-catalog.json: the movement grid's columns and the fields hidden
/// from users without price rights.
/// </summary>
internal sealed record MaterialMovementData(MaterialColumn[] Columns, string[] Restricted);

internal sealed record MaterialColumn(string Field, string Title, string Type = "string", bool DefaultVisible = true);
