// Replaces the NSKeyedUnarchiver package: turns an NSKeyedArchiver property list into plain .NET objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Claunia.PropertyList;

namespace NSKeyedUnarchiver
{
    /// <summary>
    /// Dictionaries become IDictionary&lt;string, object?&gt; (with "$class" resolved to its class
    /// dictionary), arrays object?[], data byte[], numbers int/long/double/bool, strings string
    /// ("$null" kept as is); UIDs are followed into "$objects", shared objects stay shared.
    /// </summary>
    public static class Unarchiver
    {
        public static object? DeepParse(NSObject root, string rootKey)
        {
            if (root is not NSDictionary archive || archive.ObjectForKey("$objects") is not NSArray objects
                || archive.ObjectForKey("$top") is not NSDictionary top)
                throw new ArgumentException("Not a keyed archive");
            if (!top.ContainsKey(rootKey))
                throw new KeyNotFoundException($"Root key '{rootKey}' not in archive");

            var resolved = new Dictionary<int, object?>();
            return Convert(top.ObjectForKey(rootKey), objects, resolved);
        }

        private static object? Convert(NSObject? value, NSArray objects, Dictionary<int, object?> resolved)
        {
            switch (value)
            {
                case null:
                    return null;
                case UID uid:
                    int index = (int)uid.ToUInt64();
                    if (resolved.TryGetValue(index, out var done))
                        return done;
                    var target = objects[index];
                    if (target is NSDictionary targetDict)
                    {
                        // Registered before its members so that cycles resolve to the same instance.
                        var result = new Dictionary<string, object?>();
                        resolved[index] = result;
                        Fill(result, targetDict, objects, resolved);
                        return result;
                    }
                    return resolved[index] = Convert(target, objects, resolved);
                case NSDictionary dict:
                    var map = new Dictionary<string, object?>();
                    Fill(map, dict, objects, resolved);
                    return map;
                case NSArray array:
                    return array.Select(x => Convert(x, objects, resolved)).ToArray();
                case NSSet set:
                    return set.AllObjects().Select(x => Convert(x, objects, resolved)).ToArray();
                case NSString str:
                    return str.Content;
                case NSData data:
                    return data.Bytes;
                case NSDate date:
                    return date.Date;
                case NSNumber number:
                    if (number.isBoolean())
                        return number.ToBool();
                    if (number.isInteger())
                    {
                        long l = number.ToLong();
                        return l is >= int.MinValue and <= int.MaxValue ? (int)l : l;
                    }
                    return number.ToDouble();
                default:
                    return value.ToObject();
            }
        }

        private static void Fill(Dictionary<string, object?> target, NSDictionary source, NSArray objects, Dictionary<int, object?> resolved)
        {
            foreach (var kvp in source)
                target[kvp.Key] = Convert(kvp.Value, objects, resolved);
        }
    }
}
