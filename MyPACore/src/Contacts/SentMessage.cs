using System;
using System.Collections.Generic;

namespace MyPA.Contacts;

/// <summary>
/// One sent message's addressing: who it went to and when it was sent.
/// </summary>
public sealed class SentMessage
{
    public SentMessage(IReadOnlyList<ContactRef> recipients, DateTime sentOn)
    {
        // Null recipients become an empty list.
        Recipients = recipients ?? Array.Empty<ContactRef>();
        SentOn = sentOn;
    }

    public IReadOnlyList<ContactRef> Recipients { get; }
    public DateTime SentOn { get; }
}
