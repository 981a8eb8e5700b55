using Tmds.DBus.Protocol;
using System.Collections.Generic;

namespace JalneTec.RalriTia.BalenaDBus;

#pragma warning disable IDE0079
#pragma warning disable IDE0130
// NOTE! This file has been auto-generated. Do not edit!

internal static class MessageReaders
{
    public static string Read_s(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        string value = reader.ReadString();
        return value;
    }

    public static Tmds.DBus.Protocol.VariantValue Read_v(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        Tmds.DBus.Protocol.VariantValue value = reader.ReadVariantValue();
        return value;
    }

    public static Dictionary<string, Tmds.DBus.Protocol.VariantValue> Read_aesv(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        Dictionary<string, Tmds.DBus.Protocol.VariantValue> value = reader.ReadDictionaryOfStringToVariantValue();
        return value;
    }

    public static (string, Dictionary<string, Tmds.DBus.Protocol.VariantValue>, string[]) Read_saesvas(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        string value0 = reader.ReadString();
        Dictionary<string, Tmds.DBus.Protocol.VariantValue> value1 = reader.ReadDictionaryOfStringToVariantValue();
        string[] value2 = reader.ReadArrayOfString();
        return (value0, value1, value2);
    }

    public static string[] Read_as(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        string[] value = reader.ReadArrayOfString();
        return value;
    }

    public static string Read_v_s(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        reader.ReadSignature("s"u8);
        string value = reader.ReadString();
        return value;
    }

    public static bool Read_v_b(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        reader.ReadSignature("b"u8);
        bool value = reader.ReadBool();
        return value;
    }

    public static ulong Read_v_t(Tmds.DBus.Protocol.Message message)
    {
        Tmds.DBus.Protocol.Reader reader = message.GetBodyReader();
        reader.ReadSignature("t"u8);
        ulong value = reader.ReadUInt64();
        return value;
    }
}
