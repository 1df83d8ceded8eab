/*
 * Resolves a failed offline-sync push by mapping the error's HTTP status, operation kind and
 * server payload to a HandleSyncErrorResult. HandleError checks cases in a fixed order: already
 * handled, forbidden, transient server failures, bad request, not found, FK violation detail,
 * gone, precondition required, and precondition failed or conflict. Anything left over gets a
 * fatal unknown-error result. Some branches change the pending operation through the
 * TableOperationError before returning: they cancel and discard it, cancel and overwrite it with
 * the server item, or rewrite the queued item. HandleSoftDeletedConflict handles the gone case by
 * building a localized user warning from the item's name, and for record type traits it may look
 * the trait up in storage.
 */
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Entity;
using DorneBex.DataSync.Model.Helpers;
using DorneBex.DataSync.Properties;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DorneBex.DataSync.CloudSync;

internal class CloudSyncErrorHandler
{
    // ReSharper disable once InconsistentNaming
    public const string OrphanedTraitDataError = "FK_uinta_record_type_trait_record";

    /// <summary>
    /// The first matching check wins, so order matters. For example, a NotFound on an Insert
    /// matches neither switch case and falls through to the FK, conflict and fallback checks.
    /// </summary>
    public static async Task<HandleSyncErrorResult> HandleError(TableOperationError error,
        PushStatus? status,
        SynchronizableDataStorage storage, ILogger logger)
    {
        logger.LogDebug("Handling push sync error: {0} table: {1}", error.Status, error.TableName);

        // This method itself sets Handled in two branches. A repeated call for the same error then
        // returns Handled, which allows the push to continue, instead of re-running the checks.
        if (error.Handled)
        {
            logger.LogError(error.TableName + " push error was handled previously.");
            return HandleSyncErrorResult.Handled;
        }

        // Access denied by the cloud server
        if (error.Status == HttpStatusCode.Forbidden)
            return new HandleSyncErrorResult(
                false, true, true,
                $"Permission denied pushing {error.OperationKind} {error.TableName}");

        // Transient server failures.
        if (error.Status == HttpStatusCode.InternalServerError
            || error.Status == HttpStatusCode.BadGateway
            || error.Status == HttpStatusCode.ServiceUnavailable
            || error.Status == HttpStatusCode.RequestTimeout)
        {
            // Marking the error handled means a second pass returns Handled rather than this
            // message-only result.
            error.Handled = true;
            // All three flags are false: the item is not requeued, the user is not notified and
            // nothing is fatal, so only the message is carried.
            return new HandleSyncErrorResult(
                false, false, false, $"Failed to push {error.TableName} due to {error.Status}"
            );
        }

        // NOTE: General Failure does not give any indication of what the actual error is.
        if (error.Status == HttpStatusCode.BadRequest)
            return new HandleSyncErrorResult(
                false, true, true, $"BadRequest: Failed to push {error.TableName} {error.OperationKind}");

        // Couldn't update or delete because the cloud item is missing.
        if (error.Status == HttpStatusCode.NotFound)
            switch (error.OperationKind)
            {
                // The cloud already lacks the item, so dropping the local delete reaches the same
                // end state.
                case TableOperationKind.Delete:
                    // Don't bother telling the users. On the next sync, this should be noticed.
                    logger.LogWarning("Cloud was missing " + error.TableName +
                                      " item but it was being deleted locally anyway");
                    // Removes the queued operation together with the local copy of the item.
                    await error.CancelAndDiscardItemAsync();
                    return HandleSyncErrorResult.Handled;
                // A missing target for an update is requeued, not discarded. Only Delete and
                // Update are matched here.
                case TableOperationKind.Update:
                    // This should no longer happen under any circumstances. 
                    logger.LogError("Tried to update an item that wasn't there.");
                    return HandleSyncErrorResult.Requeue;
            }

        // FK violations given to the client to handle.
        ObjectResult? fkViolationResult = ((JObject?)error.Result)?.ToObject<ObjectResult>();
        // This check is not tied to any status. Any error whose payload deserializes with a Detail
        // containing this marker text is treated as an FK violation.
        if (fkViolationResult != null && fkViolationResult.Detail?.Contains("Foreign key violation error") == true)
        {
            logger.LogTrace("FK Sync error: {0}", fkViolationResult.Detail);
            // The orphaned-trait constraint is requeued with AllowPushContinuation set, so later
            // operations can still be pushed. Other FK violations get a plain Requeue with that
            // flag false.
            if (fkViolationResult.Detail?.Contains(OrphanedTraitDataError) == true)
                return HandleSyncErrorResult.Requeue with { AllowPushContinuation = true };
            return HandleSyncErrorResult.Requeue;
        }

        // Required parent item was deleted.
        if (error.Status == HttpStatusCode.Gone)
            return await HandleSoftDeletedConflict(error, storage, logger);

        // UI-x - The cloud forced the client to delete, because it deleted a parent.
        if (error.Status == HttpStatusCode.PreconditionRequired)
        {
            // Without a server item there is nothing to replace the local item with, so the error
            // is only marked handled and reported.
            if (error.Result == null)
            {
                logger.LogError("Foreign key was soft deleted but the server failed to include the server item");
                error.Handled = true;
                return new HandleSyncErrorResult(false, false, false,
                    "Failed to discard updated item with deleted foreign keys because of missing server item.");
            }

            logger.LogWarning($"Foreign key was soft deleted. The {error.TableName} server item {Environment.NewLine} {error.Result} {Environment.NewLine}will override the local item: {Environment.NewLine} {error.Item}");
            // Cancels the pending operation and replaces the local item with the server's copy.
            await error.CancelAndUpdateItemAsync(error.Result);
            return HandleSyncErrorResult.Handled;
        }

        // Record conflicts that differ in trait data are merged first. Everything else goes to the
        // generic comparison of LocalUpdated timestamps below.
        if (error.Status == HttpStatusCode.PreconditionFailed || error.Status == HttpStatusCode.Conflict)
        {
            if (error.OperationKind == TableOperationKind.Insert && error.TableName != "uinta_user")
                logger.LogWarning("Client is trying to upload an item that already exists in the cloud");

            // Only payloads with a traitData key, such as records, are merged. Other items skip to
            // the generic logic.
            if (error.Result?.ContainsKey("traitData") ?? false)
            {
                RecordEntity serverData = ((JObject)error.Result).ToObject<RecordEntity>()!;
                RecordEntity localData = ((JObject)error.Item).ToObject<RecordEntity>()!;

                // The comparison is strict, so equal timestamps treat the local item as newer. For
                // example, a server stamp of 10:05 against a local stamp of 10:00 sets this flag,
                // making the server item newer.
                bool localItemIsOlderThanServerItem = serverData.LocalUpdated > localData.LocalUpdated;
                RecordEntity newer = localItemIsOlderThanServerItem ? serverData : localData;
                RecordEntity older = localItemIsOlderThanServerItem ? localData : serverData;

                // If the trait data isn't what caused the conflict, fall through to the generic version logic.
                if (newer.TraitDataJson != older.TraitDataJson)
                {
                    logger.LogInformation("Conflict resolution required merging trait data");
                    // The newer item's trait data goes first and the older one's second.
                    string newTraitData = TraitDataStringMerger.MergeTraitData(newer.TraitDataJson, older.TraitDataJson);

                    // When the server item is newer, the merged trait data is written into the
                    // server JSON and every server field is copied onto the local item. Otherwise
                    // the local fields are kept and only traitData and the server version change.
                    if (localItemIsOlderThanServerItem)
                    {
                        // Merge the deserialized server JSON with the merged trait_data, using the server version
                        // (so the re-post doesn't conflict again).
                        ((JObject)error.Result)["traitData"] = newTraitData;
                        // Server keys overwrite matching local keys. Keys that exist only locally
                        // stay as they are.
                        foreach (KeyValuePair<string, JToken?> kvp in (JObject)error.Result)
                            ((JObject)error.Item)[kvp.Key] = kvp.Value;
                    }
                    else
                    {
                        ((JObject)error.Item)["traitData"] = newTraitData;
                        ((JObject)error.Item)["version"] = serverData.Version;
                    }

                    // The rewritten item replaces the queued payload. An Insert is requeued, while
                    // other kinds are retried.
                    await error.UpdateOperationAsync(error.Item);
                    return error.OperationKind == TableOperationKind.Insert ? HandleSyncErrorResult.Requeue : HandleSyncErrorResult.Retry;
                }
            }

            // UI-x This generic client version pushing conflict logic isn't the final solution.
            //  There might be some instances where we still want the client to push when the versions clash.
            PushConflictDataObject? serverConflictDataObj = ((JObject?)error.Result)?.ToObject<PushConflictDataObject>();
            PushConflictDataObject? localConflictDataObj = ((JObject?)error.Item)?.ToObject<PushConflictDataObject>();
            // Both payloads must deserialize. A null Result skips this block and reaches the fatal
            // fallback.
            if (serverConflictDataObj != null && localConflictDataObj != null)
            {
                // User rows always take the server copy, whatever the timestamps.
                if (error.TableName == "uinta_user")
                {
                    logger.LogWarning("If the user was inserted by the server then it takes precedence");
                    await error.CancelAndUpdateItemAsync(error.Result);
                    return HandleSyncErrorResult.Handled;
                }

                // Is the local version actually newer than the cloud
                if (localConflictDataObj.LocalUpdated > serverConflictDataObj.LocalUpdated)
                {
                    // When the local item is strictly newer, it keeps its data but adopts the
                    // server version, so the re-push matches the cloud version.
                    logger.LogWarning($"The local {error.TableName} {Environment.NewLine} {error.Item} {Environment.NewLine}will override: {Environment.NewLine} {error.Result}");
                    error.Item["version"] = serverConflictDataObj.Version;

                    // An insert whose id matches the server item is requeued. Every other case
                    // retries with the updated operation.
                    if (error.OperationKind == TableOperationKind.Insert
                        && serverConflictDataObj.Id == localConflictDataObj.Id)
                    {
                        await error.UpdateOperationAsync(error.Item);
                        return HandleSyncErrorResult.Requeue;
                    }

                    await error.UpdateOperationAsync(error.Item);
                    return HandleSyncErrorResult.Retry;
                }

                // Identical created and updated stamps on a delete mean the item is unchanged. The
                // delete keeps going with the server version instead of being dropped.
                if (serverConflictDataObj.LocalUpdated == localConflictDataObj.LocalUpdated
                    && serverConflictDataObj.LocalCreated == localConflictDataObj.LocalCreated
                    && error.OperationKind == TableOperationKind.Delete)
                {
                    logger.LogWarning(
                        $"The version mismatch will be ignored because the local operation is deleting the item. Local: {error.Item} Remote: {error.Result}");
                    error.Item["version"] = serverConflictDataObj.Version;
                    await error.UpdateOperationAsync(error.Item);
                    return HandleSyncErrorResult.Handled;
                }

                // Every remaining case lets the server win, for example a server item that is
                // newer, or equal timestamps on an update.
                logger.LogWarning($"The {error.TableName} server item {Environment.NewLine} {error.Result} {Environment.NewLine}will override the local item: {Environment.NewLine} {error.Item}");
                await error.CancelAndUpdateItemAsync(error.Result);
                return HandleSyncErrorResult.Handled;
            }
        }

        // Reached by any status not matched above, and by conflicts without both payloads. The
        // result notifies the user and is fatal.
        logger.LogWarning($"Failed to handle {error.TableName} {error.OperationKind} push error {error.Status} rawResult: " + error.RawResult);
        logger.LogError("Unhandled push error: " + error.Status);
        return new HandleSyncErrorResult(
            false, true, true,
            $"{error.TableName} Unknown {error.OperationKind} Push Error {error.Status} push status: {status}"
        );
    }

    /// <summary>
    /// Called only for Gone. It returns notify, fatal and AllowPushContinuation together with the
    /// warning, but never requeues the item.
    /// </summary>
    private static async Task<HandleSyncErrorResult> HandleSoftDeletedConflict(
        TableOperationError error, SynchronizableDataStorage storage, ILogger logger)
    {
        string warning;

        switch (error.TableName)
        {
            case "uinta_record_type":
                // A failed or null deserialization leaves null in the formatted warning rather
                // than throwing.
                RecordTypeEntity? recordType = ((JObject)error.Item).ToObject<RecordTypeEntity>();
                warning = string.Format(Resources.CloudSync_RecordTypeDeleted, recordType?.Name);
                break;
            case "uinta_trait":
                TraitEntity? field = ((JObject)error.Item).ToObject<TraitEntity>();
                warning = string.Format(Resources.CloudSync_FieldDeleted, field?.Name);
                break;
            case "uinta_record_type_trait":
                // The linking item has no name of its own: use the name override, then the field's name,
                // and finally the item id.
                string? fieldName = null;
                // Both the metadata parse and the storage lookup sit inside this try. Any
                // exception is logged and the name falls back to the item id.
                try
                {
                    var recordTypeTrait = ((JObject)error.Item).ToObject<RecordTypeTraitEntity>();
                    // A name override in the metadata takes precedence over the trait's own name.
                    fieldName = recordTypeTrait?.DeserializeMetaData()?.NameOverride;
                    if (string.IsNullOrEmpty(fieldName) && recordTypeTrait is not null)
                    {
                        // The trait is loaded by TraitId only when no override was found.
                        Trait? trait = await storage.LookupAsync<Trait>(recordTypeTrait.TraitId);
                        fieldName = trait?.Name;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Could not resolve the deleted record type field name from the push payload; falling back to the item id (UI-3297)");
                }
                // Uses the item's id property, which may still be null if the JSON has none.
                if (string.IsNullOrEmpty(fieldName))
                    fieldName = error.Item.Value<string>("id");
                warning = string.Format(Resources.CloudSync_RecordTypeFieldDeleted, fieldName);
                break;
            case "uinta_record":
                RecordEntity? noteTemplate = ((JObject)error.Item).ToObject<RecordEntity>();
                warning = string.Format(Resources.CloudSync_RecordDeleted, noteTemplate?.Name);
                break;
            case "uinta_link":
                LinkEntity? noteTemplateLink = ((JObject)error.Item).ToObject<LinkEntity>();
                warning = string.Format(Resources.CloudSync_LinkDeleted, noteTemplateLink?.Id);
                break;
            case "uinta_setting":
                SettingEntity? appSetting = ((JObject)error.Item).ToObject<SettingEntity>();
                // Settings are described by id and key, and template data by id and data type.
                warning = string.Format(Resources.CloudSync_SettingDeleted, appSetting?.Id, appSetting?.Key);
                break;
            case "uinta_template_data":
                TemplateDataEntity? templateData = ((JObject)error.Item).ToObject<TemplateDataEntity>();
                warning = string.Format(Resources.CloudSync_TemplateDataDeleted, templateData?.Id,
                    templateData?.DataType);
                break;
            case "uinta_user":
                ProjectUserEntity? projectUser = ((JObject)error.Item).ToObject<ProjectUserEntity>();
                warning = string.Format(Resources.CloudSync_UserDeleted, projectUser?.Name);
                break;
            default:
                // An unknown table throws instead of returning a result, so the exception reaches
                // HandleError's caller.
                throw new ArgumentOutOfRangeException("TableName", error.TableName,
                    "Unexpected table name. Cannot un-delete record for push conflict");
        }

        logger.LogInformation(warning);
        logger.LogError("Failed to sync soft delete down for " + error.TableName);
        // The fifth argument is AllowPushContinuation, so other operations may still be pushed
        // after this item fails.
        return new HandleSyncErrorResult(
            false, true, true,
            warning,
            true
        );
    }
}
