namespace Zenvavel.Framework.Core.Geography;

/// <summary>The level of a region in the geography tree, from the top down.</summary>
public enum GeographicRegionType
{
    Continent = 1,
    Country,
    Province,
    City
}
