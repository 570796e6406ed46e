/*
 * Validates and formats Asset values: ToLog builds a one-line label, and IsValid checks the fields
 * each request type needs, passing parameter-list checks to AreValid and joining every failure
 * into one newline-separated message.
 */
using System.Collections.Generic;
using System.Text;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.TattileAdapter.Logic
{
    internal static class AssetExtensions
    {
        internal static string ToLog(this Asset asset)
        {
            // Produces "Uid Category", with "-Type" appended only when the category is Device.
            return $"{asset.Uid} {asset.Category}{(asset.Category == AssetCategoryType.Device ? $"-{asset.Type}" : "")}";
        }

        internal static bool IsValid(this Asset asset, RequestType type, out string message)
        {
            if (asset == null)
            {
                message = "Asset can't be null";
                return false;
            }

            var errors = new StringBuilder();
            // Create and Insert check only the parameters, Delete only the Uid, and Update both;
            // any other request type fails with its own message.
            switch (type)
            {
                case RequestType.Create:
                case RequestType.Insert:
                    if (!AreValid(asset.Parameters, out var createMessage))
                        errors.AppendLine(createMessage);
                    break;
                case RequestType.Delete:
                    if (string.IsNullOrWhiteSpace(asset.Uid))
                        errors.AppendLine("Id can't be null");
                    break;
                case RequestType.Update:
                    if (string.IsNullOrWhiteSpace(asset.Uid))
                        errors.AppendLine("Id can't be null");
                    if (!AreValid(asset.Parameters, out var updateMessage))
                        errors.AppendLine(updateMessage);
                    break;
                default:
                    errors.AppendLine($"Invalid Request {type}");
                    break;
            }

            // An empty builder gives an empty string, so success comes back as a zero-length
            // message rather than null.
            message = errors.ToString();
            return message.Length == 0;
        }

        private static bool AreValid(this List<AssetParameter> parameters, out string message)
        {
            // A missing or empty list counts as valid, and the message is then null.
            if (parameters == null || parameters.Count == 0)
            {
                message = null;
                return true;
            }

            var errors = new StringBuilder();
            // Every entry is checked, so all bad indexes are reported together; the key is checked
            // only for entries that are not null.
            for (var index = 0; index < parameters.Count; index++)
            {
                if (parameters[index] == null)
                    errors.AppendLine($"Parameter [{index}] can't be null");
                else if (string.IsNullOrWhiteSpace(parameters[index].Key))
                    errors.AppendLine($"Parameter [{index}] key can't be null");
            }

            message = errors.ToString();
            return errors.Length == 0;
        }
    }
}
