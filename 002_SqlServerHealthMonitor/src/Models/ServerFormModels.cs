using System.ComponentModel.DataAnnotations;

namespace SqlServerHealthMonitor.Models;

/// <summary>The add-server form. Environment holds an <see cref="EnvironmentType"/> name.</summary>
public class ServerCreateModel
{
    [Required, StringLength(100)]
    public string Name { get; set; } = string.Empty;

    // Kept as "" when left empty: the column is required.
    [StringLength(500), DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Description { get; set; } = string.Empty;

    [Required, Display(Name = "Connection string")]
    public string ConnectionString { get; set; } = string.Empty;

    [Required, EnumDataType(typeof(EnvironmentType))]
    public string Environment { get; set; } = nameof(EnvironmentType.Development);

    [StringLength(500), DisplayFormat(ConvertEmptyStringToNull = false)]
    public string Tags { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;
}

/// <summary>The edit-server form: the add form plus the server's id.</summary>
public class ServerEditModel : ServerCreateModel
{
    [Required]
    public string Id { get; set; } = string.Empty;
}

/// <summary>The body of a connection test posted from the add and edit forms.</summary>
public class TestConnectionRequest
{
    public string? ConnectionString { get; set; }
}
