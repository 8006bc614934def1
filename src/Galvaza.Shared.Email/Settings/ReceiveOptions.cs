/*
 * Describes which messages a receive call fetches. By default it reads up to 50 messages from
 * INBOX, read or unread, includes attachments and does not mark anything read. Protocol defaults
 * to the enum's zero value.
 */
using Galvaza.Shared.Email.Enums;

namespace Galvaza.Shared.Email.Settings;

public sealed record ReceiveOptions
{
	public string FolderName
	{
		get;
		init;
	} = "INBOX";

	public int MaxCount
	{
		get;
		init;
	} = 50;

	public bool OnlyUnread
	{
		get;
		init;
	} = false;

	public bool MarkAsRead
	{
		get;
		init;
	} = false;

	public bool IncludeAttachments
	{
		get;
		init;
	} = true;

	public DateTimeOffset? FromDate
	{
		get;
		init;
	}

	public string? SearchQuery
	{
		get;
		init;
	}

	public EmailReceiveProtocol Protocol
	{
		get;
		init;
	}
}
