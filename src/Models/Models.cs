using System.ComponentModel.DataAnnotations;
using DalnicniZnamkyApi.API;
using Microsoft.AspNetCore.Components.Forms;

namespace DalnicniZnamkyApi.Models;

public class CheckModel
{
    [Required]
    public string Country { get; set; }

    [Required]
    public string SPZ { get; set; }
}

public class SubscribeModel
{
    [Required]
    [EmailAddress]
    public string Email { get; set; }
}

/// <summary>Result of validating one section of the order form.</summary>
public class SectionValidation
{
    public List<string> Warnings { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public bool Validated { get; set; }
    public bool Loading { get; set; }

    /// <summary>Adds the edit context's validation messages of the field to <see cref="Errors"/>.</summary>
    public void Validate(EditContext editContext, string fieldName)
    {
        Errors.AddRange(editContext.GetValidationMessages(editContext.Field(fieldName)));
    }
}

/// <summary>A plate that may be registered in another country than the one chosen.</summary>
public class PlateCheckModel
{
    public Country Country { get; set; }
    public string Plate { get; set; }
    public List<PlateCheckSuggestion> Suggestions { get; set; }
}

public class PlateCheckSuggestion
{
    public Country Country { get; set; }
    public string FormattedPlate { get; set; }
}
