/*
 * Opens a game's page or channel on a social platform and returns a bool for each call.
 */
namespace Lanralio
{
    public interface ISocialSystem
    {
        bool FacebookOpenPage(string pageId);
        bool TwitterOpenPage(string pageId);
        bool InstagramOpenPage (string pageId);
        bool RedditOpenPage (string pageId);
        bool SnapchatOpenPage (string pageId);
        bool ImgurOpenPage (string pageId);
        bool TumblrOpenPage (string pageId);
        bool GiphyOpenPage (string pageId);
        bool PinterestOpenPage (string pageId);
        /// <summary>
        /// The last three members take a channel id, not a page id.
        /// </summary>
        bool TwitchOpenChannel (string channelId);
        bool YouTubeOpenChannel (string channelId);
        bool MobcrushOpenChannel (string channelId);
    }
}
