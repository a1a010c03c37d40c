using System.Text;

namespace Guardian.Service.Dns;

/// <summary>
/// The few pieces of the RFC 1035 wire format the filter needs: the question of a query, replies
/// built from it, and whether an upstream's packet answers a given query.
/// </summary>
public static class DnsMessage
{
    const int HeaderSize = 12;

    /// <summary>The first question of a message: its name (lower case, no trailing dot), type,
    /// class, and the offset just past it.</summary>
    internal readonly record struct Question(string Name, int Type, int Class, int End);

    /// <summary>Null when the message is too short, holds no question, or the name is malformed.</summary>
    internal static Question? ReadQuestion(byte[] m)
    {
        if (m.Length < HeaderSize || (m[4] << 8 | m[5]) == 0) return null;

        var labels = new List<string>();
        var pos = HeaderSize;
        while (true)
        {
            if (pos >= m.Length) return null;
            int len = m[pos++];
            if (len == 0) break;
            // The question is the first name in a message, so nothing earlier can be pointed at:
            // a compression pointer (or the reserved 0x40/0x80 forms) here is malformed.
            if (len > 63 || pos + len > m.Length) return null;
            labels.Add(Encoding.ASCII.GetString(m, pos, len).ToLowerInvariant());
            pos += len;
        }

        if (pos + 4 > m.Length) return null;
        var name = string.Join('.', labels);
        if (name.Length > 253) return null;
        return new Question(name, m[pos] << 8 | m[pos + 1], m[pos + 2] << 8 | m[pos + 3], pos + 4);
    }

    /// <summary>SERVFAIL for the query: its id, opcode, RD and question; empty when there is no
    /// header to answer.</summary>
    public static byte[] BuildServFail(byte[] query)
    {
        if (query.Length < HeaderSize) return Array.Empty<byte>();
        return Header(query, ReadQuestion(query), rcode: 2, answers: 0);
    }

    /// <summary>True when the reply is a response with the query's id and the same question.</summary>
    public static bool Answers(byte[] reply, byte[] query)
    {
        if (reply.Length < HeaderSize || query.Length < HeaderSize) return false;
        if (reply[0] != query[0] || reply[1] != query[1] || (reply[2] & 0x80) == 0) return false;

        var a = ReadQuestion(reply);
        var q = ReadQuestion(query);
        return a is not null && q is not null && a.Value.Name == q.Value.Name && a.Value.Type == q.Value.Type && a.Value.Class == q.Value.Class;
    }

    /// <summary>A NOERROR reply to the query carrying one answer of the query's own type with this
    /// data, or no answer when data is null. The answer comes last, so the data ends the message.</summary>
    internal static byte[] Reply(byte[] query, Question q, byte[]? data, int ttl)
    {
        var head = Header(query, q, rcode: 0, answers: data is null ? 0 : 1);
        if (data is null) return head;

        var r = new byte[head.Length + 12 + data.Length];
        head.CopyTo(r, 0);
        var p = head.Length;
        // The name is a pointer to the question's name at offset 12.
        r[p++] = 0xC0; r[p++] = HeaderSize;
        r[p++] = (byte)(q.Type >> 8); r[p++] = (byte)q.Type;
        r[p++] = (byte)(q.Class >> 8); r[p++] = (byte)q.Class;
        r[p++] = (byte)(ttl >> 24); r[p++] = (byte)(ttl >> 16); r[p++] = (byte)(ttl >> 8); r[p++] = (byte)ttl;
        r[p++] = (byte)(data.Length >> 8); r[p++] = (byte)data.Length;
        data.CopyTo(r, p);
        return r;
    }

    /// <summary>Header plus the query's question bytes as sent (so the client's letter case is
    /// kept); other sections, such as an EDNS record, are left out.</summary>
    static byte[] Header(byte[] query, Question? q, int rcode, int answers)
    {
        var end = q?.End ?? HeaderSize;
        var r = new byte[end];
        Array.Copy(query, r, end);
        // QR set, opcode and RD kept, RA set; AA, TC and the reserved bits cleared.
        r[2] = (byte)(0x80 | (query[2] & 0x79));
        r[3] = (byte)(0x80 | rcode);
        r[4] = 0; r[5] = (byte)(q is null ? 0 : 1);
        r[6] = 0; r[7] = (byte)answers;
        r[8] = r[9] = r[10] = r[11] = 0;
        return r;
    }
}
