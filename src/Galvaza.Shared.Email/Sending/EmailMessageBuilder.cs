/*
 * Collects the parts of an outgoing email through chained calls that each return the same builder.
 * Single-value setters overwrite, so the last From, subject, body or priority call wins. Recipient
 * and attachment calls append in call order and do not check for duplicates. Build then copies the
 * collected state into a new EmailMessage.
 */
using System.Xml.Linq;
using Galvaza.Shared.Email.Enums;
using Galvaza.Shared.Email.Models;

namespace Galvaza.Shared.Email.Sending;

public sealed class EmailMessageBuilder
{
	private readonly List<EmailAttachmentInfo> _attachments = [];
	private readonly List<EmailAddressInfo> _bcc = [];
	private readonly List<EmailAddressInfo> _cc = [];
	private readonly List<EmailAddressInfo> _replyTo = [];
	private readonly List<EmailAddressInfo> _to = [];
	/// <summary>
	/// Build passes this default-constructed sender through unchanged if no From overload is
	/// called.
	/// </summary>
	private EmailAddressInfo _from = new();
	private string _htmlBody = string.Empty;
	/// <summary>
	/// Left at the enum's zero value unless WithPriority is called.
	/// </summary>
	private EmailPriority _priority;
	private string _subject = string.Empty;
	private string _textBody = string.Empty;

	public EmailMessageBuilder From(string address, string? displayName = null)
	{
		this._from = new EmailAddressInfo(address, displayName);
		return this;
	}

	public EmailMessageBuilder From(EmailAddressInfo address)
	{
		this._from = address;
		return this;
	}

	public EmailMessageBuilder To(string address, string? displayName = null)
	{
		this._to.Add(new EmailAddressInfo(address, displayName));
		return this;
	}

	public EmailMessageBuilder Cc(string address, string? displayName = null)
	{
		this._cc.Add(new EmailAddressInfo(address, displayName));
		return this;
	}

	public EmailMessageBuilder Bcc(string address, string? displayName = null)
	{
		this._bcc.Add(new EmailAddressInfo(address, displayName));
		return this;
	}

	public EmailMessageBuilder ReplyTo(string address, string? displayName = null)
	{
		this._replyTo.Add(new EmailAddressInfo(address, displayName));
		return this;
	}

	public EmailMessageBuilder WithSubject(string subject)
	{
		// A null subject is stored as an empty string, so Build never hands out null text; both
		// body setters do the same.
		this._subject = subject ?? string.Empty;
		return this;
	}

	public EmailMessageBuilder WithTextBody(string textBody)
	{
		this._textBody = textBody ?? string.Empty;
		return this;
	}

	public EmailMessageBuilder WithHtmlBody(string htmlBody)
	{
		this._htmlBody = htmlBody ?? string.Empty;
		return this;
	}

	public EmailMessageBuilder WithPriority(EmailPriority priority)
	{
		this._priority = priority;
		return this;
	}

	public EmailMessageBuilder WithAttachment(string fileName, byte[] contentBytes,
		string contentType = "application/octet-stream")
	{
		// The byte array is stored by reference, so changes the caller makes to it before Build
		// show up in the message.
		this._attachments.Add(new EmailAttachmentInfo
		{
			FileName = fileName,
			ContentBytes = contentBytes,
			ContentType = contentType
		});

		return this;
	}

	public EmailMessageBuilder WithXmlAttachment(XDocument xml, string fileName = "attachment")
	{
		// XDocument.ToString() writes indented XML and leaves out any XML declaration.
		var xmlString = xml.ToString();
		var bytes = System.Text.Encoding.UTF8.GetBytes(xmlString);

		// The extension check ignores case, so "report" becomes "report.xml" while "Data.XML" is
		// kept as is.
		var name = fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
			? fileName
			: fileName + ".xml";

		return this.WithAttachment(name, bytes, "application/xml");
	}

	public EmailMessage Build()
	{
		// Each list is spread into a new collection, so calls made on the builder after Build
		// leave an already built message unchanged. Date is stamped when Build runs, using the
		// local clock and offset.
		return new EmailMessage
		{
			Subject = this._subject,
			TextBody = this._textBody,
			HtmlBody = this._htmlBody,
			From = this._from,
			To = [.. this._to],
			Cc = [.. this._cc],
			Bcc = [.. this._bcc],
			ReplyTo = [.. this._replyTo],
			Priority = this._priority,
			Attachments = [.. this._attachments],
			Date = DateTimeOffset.Now
		};
	}
}
