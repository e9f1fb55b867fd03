namespace DalnicniZnamkyApi.Models;

public enum ImplementedApi
{
    Api_CZ,
    Api_SK,
    Api_HU
}

public enum VehicleType
{
    Vehicle,
    Car = Vehicle,
    Trailer,
    D1M,
    D1,
    D2,
    U
}

/// <summary>Settings of the module: the remote API, the shop and the CDN with the shop's initial data.</summary>
public class RemoteApiOptions
{
    public string BaseUrl { get; set; }
    public string ShopUrl { get; set; }
    public string CdnUrl { get; set; } = "https://cdn.example/configs";
    public ImplementedApi ApiType { get; set; }
    public bool Debug { get; set; }
    public int InitDataCacheTimeoutMinites { get; set; } = 60;
    public int PlateValidationTimeoutSeconds { get; set; } = 5;

    /// <summary>Codes of the countries that lists show first, in this order.</summary>
    public List<string> PreferredCountries { get; set; } = new();

    /// <summary>Language of the API's messages (the keys of ApiService.Messages).</summary>
    public string GetLanguage()
    {
        switch (ApiType)
        {
            case ImplementedApi.Api_SK:
                return "SK";
            case ImplementedApi.Api_HU:
                return "HU";
            default:
                return "CZ";
        }
    }

    public VehicleType GetDefaultVehicleType()
    {
        return ApiType == ImplementedApi.Api_HU ? VehicleType.D1 : VehicleType.Vehicle;
    }
}
