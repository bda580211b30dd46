namespace VelriVio.Launcher.Core.Backend;

/// <summary>One news post of the feed.</summary>
public sealed record NewsItem(string Id, string Slug, string Title, string? Summary, string? Url, DateTimeOffset PublishedAt);

/// <summary>A page of the news feed, newest first.</summary>
public sealed record NewsPage(List<NewsItem> Items);

/// <summary>How many posts the account has not read, and the newest post id.</summary>
public sealed record NewsUnread(int Count, string? Latest);

/// <summary>Body of <c>me/news/seen</c>: everything up to this post id is read.</summary>
public sealed record NewsSeenBody(string UpTo);
