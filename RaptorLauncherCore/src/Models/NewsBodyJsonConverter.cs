/*
 * Lets a news body be read from either a JSON string or an array of line strings, and written back
 * in the matching shape. Read flattens an array into one newline-joined string, and Write splits
 * on newlines again. A round trip turns CRLF line breaks into plain LF.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Raptor.Launcher.Core.Models;

/// <summary>
/// UI/News[].body 支持字符串 或 字符串数组（行列表）。
/// 数组元素必须全部是字符串（null 元素会被跳过）；数组在反序列化时将存储按 "\n" 连接为单字符串。
/// 写入时若包含换行则自动写回为字符串数组形式。
/// </summary>
public sealed class NewsBodyJsonConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();

            case JsonTokenType.StartArray:
            {
                var lines = new List<string>();
                // Consumes tokens up to and including EndArray, which leaves the reader on the
                // array's last token as the converter contract requires.
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndArray)
                        break;
                    if (reader.TokenType == JsonTokenType.Null)
                        continue;
                    if (reader.TokenType != JsonTokenType.String)
                        throw new JsonException("UI/News body 数组元素必须是字符串。");
                    var s = reader.GetString();
                    if (s != null) lines.Add(s);
                }
                // An empty array, or one holding only nulls, gives null rather than an empty
                // string; for example ["a", null, "b"] gives "a\nb".
                return lines.Count == 0 ? null : string.Join("\n", lines);
            }

            case JsonTokenType.Null:
                return null;

            default:
                throw new JsonException($"UI/News body 仅支持 string 或 string[]，当前为 {reader.TokenType}。");
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        // Only '\n' switches to array output, so a value containing a lone '\r' stays a single
        // string.
        if (value.Contains('\n'))
        {
            writer.WriteStartArray();
            // CRLF is normalized first so no line keeps a trailing '\r'; a trailing newline
            // produces a final empty element, so "a\n" writes ["a", ""].
            foreach (var line in value.Replace("\r\n", "\n").Split('\n'))
                writer.WriteStringValue(line);
            writer.WriteEndArray();
        }
        else
        {
            writer.WriteStringValue(value);
        }
    }
}
