/*
 * Describes a connected app: five identity tags built in the constructor, capability tags, an
 * occupied flag and a game engine. Omitted arguments give unknown for the five tag strings, null
 * capability tags, not occupied and GameEngine.UNKNOWN. ToString prints the tags followed by the
 * engine.
 */
namespace Nornenor.ZalviBex.Server
{
    public class AppDetails : BaseDetails
    {
        public string[] CapabilityTags { get; set; }

        public bool IsOccupied { get; set; }

        public GameEngine GameEngine { get; set; }

        public AppDetails(string name = "unknown", string platform = "unknown", string platformVersion = "unknown", string deviceInstanceId = "unknown", string appId = "unknown", string[] sDKType = null, bool isOccupied = false, GameEngine gameEngine = GameEngine.UNKNOWN)
        {
            this.Tags = new Tags(name, platform, platformVersion, deviceInstanceId, appId);
            this.IsOccupied = isOccupied;
            this.CapabilityTags = sDKType;
            this.GameEngine = gameEngine;
        }

        public override string ToString()
        {
            return string.Format("{0},  Game Engine: {1}", this.Tags, this.GameEngine);
        }
    }
}
