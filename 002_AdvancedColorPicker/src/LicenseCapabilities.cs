/*
 * Holds the limits and tags a licence grants, defaulting to Unity, product 1 and one connection of
 * each kind; instances are built empty, from explicit values, or as a copy of another.
 */
using Nornenor.ZalviBex.Server;
using System;
using UnityEngine;

public class LicenseCapabilities
{
    public LicenseType LicenseType;
    public GameEngine GameEngine = GameEngine.UNITY;
    public int NoOfAppConnection = 1;
    public int NoOfDriverConnection = 1;
    public int ProductID = 1;
    public string[] CapabilityTags = new string[] { };

    public int NoOfMCPDriverConnection = 1;

    public LicenseCapabilities()
    {
    }

    /// <summary>
    /// Copies the fields below from another instance; CapabilityTags takes the same array
    /// reference, so changes to its elements show in both objects.
    /// </summary>
    public LicenseCapabilities(LicenseCapabilities capabilities)
    {
        LicenseType = capabilities.LicenseType;
        GameEngine = capabilities.GameEngine;
        NoOfAppConnection = capabilities.NoOfAppConnection;
        NoOfDriverConnection = capabilities.NoOfDriverConnection;
        ProductID = capabilities.ProductID;
        CapabilityTags = capabilities.CapabilityTags;
    }

    public LicenseCapabilities(LicenseType licenseType, GameEngine gameEngine, int noOfAppConnection, int noOfDriverConnection, int productID, string[] capabilityTags)
    {
        LicenseType = licenseType;
        GameEngine = gameEngine;
        NoOfAppConnection = noOfAppConnection;
        NoOfDriverConnection = noOfDriverConnection;
        ProductID = productID;
        CapabilityTags = capabilityTags;
    }


    /// <summary>
    /// Prints a fixed label, then the type, engine and app and driver connection counts separated
    /// by spaces.
    /// </summary>
    public override string ToString()
    {
        return "LicenseCapabilities(Type/GameEngine/NoOfApp/NoOfDriver): "
            + LicenseType + " "
            + GameEngine + " "
            + NoOfAppConnection + " "
            + NoOfDriverConnection;
    }


}
