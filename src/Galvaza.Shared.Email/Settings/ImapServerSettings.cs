/*
 * Holds IMAP connection settings that are set once through object initializers. The defaults are
 * port 993, SSL on and MailKit's Auto socket option, with an empty host and empty credentials.
 */
using MailKit.Security;

namespace Galvaza.Shared.Email.Settings;

public sealed record ImapServerSettings
{
	public string Host
	{
		get;
		init;
	} = string.Empty;

	public int Port
	{
		get;
		init;
	} = 993;

	public bool UseSsl
	{
		get;
		init;
	} = true;

	public SecureSocketOptions SocketOptions
	{
		get;
		init;
	} = SecureSocketOptions.Auto;

	public string Account
	{
		get;
		init;
	} = string.Empty;

	public string Password
	{
		get;
		init;
	} = string.Empty;

	public string? AccessToken
	{
		get;
		init;
	}
}
