/*
 * Defines a general API error exception and a sealed subtype for bans, which also carries two URL
 * strings alongside the message.
 */
using System;

namespace FenvaTra
{
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    public sealed class BannedException : ApiException
    {
        /// <summary>
        /// Both URLs are stored as passed, without checks, so either property may be null or empty.
        /// </summary>
        public BannedException(string message, string discordUrl, string forumUrl)
            : base(message)
        {
            DiscordUrl = discordUrl;
            ForumUrl = forumUrl;
        }

        public string DiscordUrl { get; }
        public string ForumUrl { get; }
    }
}
