/*
 * Persists custom menus and plugin settings through the server operations layer, manages user
 * files inside host-configured folders, answers cached "has any" queries, maintains cue fade
 * masks, runs a single web recorder session, turns recordings and DMX snapshots into cues,
 * forwards audit calls and purges old soft-deleted files and records. Saves go to serverOperations
 * first, then update databaseCache and notify subscribers through subjects. Every user file name
 * passes through CombineInFolder, which rejects names that resolve outside their folder. The web
 * recorder session lives in one field and is addressed by its token. Disposal cancels the shared
 * token and then waits for each background sender.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.AuditModels;
using JalneTec.RalriTia.BusinessObject.Plugin;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalneTec.RalriTia.BusinessObject.Storage;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using Microsoft.Extensions.Logging;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.RalriTia.Models;

namespace JalneTec.RalriTia.Services;

public partial class StorageManager : IStorageManager, IAsyncDisposable
{
	/// <summary>
	/// Each menu is serialized to JSON without its id and flags, and sent as one setting row.
	/// Server results are matched to menus by position. The cache is replaced and subscribers are
	/// notified whether or not the server results matched. Returns the cache's HasCustomMenus flag,
	/// or false when that flag is null.
	/// </summary>
	public async Task<bool> SaveCustomMenus(IList<CustomMenu> value)
	{
		// A null list becomes empty, so it is still sent and still clears the cached menus.
		value ??= [];
		//Go thru list, serialize th items to store
		List<CustomMenuSettingData> settings = [];
		foreach (CustomMenu customMenu in value)
		{
			JObject menuJson = JObject.Parse(JsonConvert.SerializeObject(customMenu, jsonSettings));
			// These three values travel in the Id, Enabled and OnlyAdmin fields of the setting
			// row, so they are kept out of the stored JSON.
			menuJson.Remove("CustomMenuId");
			menuJson.Remove("Enabled");
			menuJson.Remove("OnlyAdmin");
			settings.Add(new CustomMenuSettingData
			{
				Id = customMenu.CustomMenuId,
				Value = menuJson.ToString(Formatting.None),
				Enabled = customMenu.Enabled,
				OnlyAdmin = customMenu.OnlyAdmin,
				CreatedUserId = customMenu.CreatedUserId
			});
		}
		IList<SaveData> results = await serverOperations.SaveCustomMenuSettings(settings);
		// Ids and timestamps are copied back only when the counts match. For example, three menus
		// with two results leave all three menus with their old ids and IsSaved unchanged.
		if (results != null && results.Count == value.Count)
		{
			for (int i = 0; i < value.Count; i++)
			{
				value[i].CustomMenuId = results[i].Id;
				value[i].Created = results[i].Created;
				value[i].LastModified = results[i].LastModified;
				value[i].IsSaved = true;
			}
		}
		databaseCache.CustomMenu = value;
		customMenuUpdatedSubject.OnNext(true);

		return databaseCache.HasCustomMenus ?? false;
	}

	/// <summary>
	/// Fills an existing object in place. When no setting is stored, or its value is empty, the
	/// object is left untouched and Validate is not called. When parsing fails, the warning is
	/// logged and Validate still runs on whatever was populated. Unlike PopulatePluginSettings, no
	/// Replace override is applied here.
	/// </summary>
	public async Task GetAndPopulatePluginSettings<T>(string pluginName, T value)
	{
		GenericValueSetting setting = await serverOperations.GetPluginSetting(pluginName);
		if (!string.IsNullOrEmpty(setting?.Value))
		{
			try
			{
				JsonConvert.PopulateObject(setting.Value, value, jsonSettings);
			}
			catch (Exception ex)
			{
				log.LogWarning(ex, "Failed to load plugin settings: {Message}", ex.Message);
			}
			(value as IPluginSettings)?.Validate();
		}
	}

	/// <summary>
	/// Merges the JSON into the object and returns the object serialized again. With empty or
	/// unparsable input, the caller gets the object's current state as JSON.
	/// </summary>
	public string PopulatePluginSettings(string stringValue, object objectValue)
	{
		if (!string.IsNullOrEmpty(stringValue))
		{
			try
			{
				// The lists are replaced, not appended to, as the object may already hold them
				JsonConvert.PopulateObject(stringValue, objectValue, new JsonSerializerSettings(jsonSettings) { ObjectCreationHandling = ObjectCreationHandling.Replace });
			}
			catch (Exception ex)
			{
				log.LogWarning(ex, "Failed to load plugin settings: {Message}", ex.Message);
			}
		}
		return JsonConvert.SerializeObject(objectValue, jsonSettings);
	}

	/// <summary>
	/// The notification is sent only after the server save returns, so a failed save publishes
	/// nothing.
	/// </summary>
	public async Task SavePluginSettings(string pluginName, object value)
	{
		string settingsValue = JsonConvert.SerializeObject(value, jsonSettings);

		await serverOperations.SavePluginSetting(pluginName, settingsValue);
		pluginSettingsUpdated.OnNext((pluginName, settingsValue, value));
	}

	/// <summary>
	/// Only these two exact, case-sensitive names are known, and both yield the same Settings type.
	/// Any other name throws NotImplementedException.
	/// </summary>
	public object GetEmptyPluginSettingsObject(string pluginName)
	{
		return pluginName switch
		{
			"QSYS" => new Settings(),
			"SYMETRIX" => new Settings(),
			_ => throw new NotImplementedException(),
		};
	}

	/// <summary>
	/// The shared token is cancelled first, so the sender loops can stop. Each sender is then
	/// awaited in turn with CancellationToken.None, so those waits are not cut short by the token
	/// just cancelled. The external display updater is awaited only when it exists.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		await cts.CancelAsync();
		await stateSender.WaitAsync(CancellationToken.None);
		await modifierSender.WaitAsync(CancellationToken.None);
		await playerStatusSender.WaitAsync(CancellationToken.None);
		await recorderStatusSender.WaitAsync(CancellationToken.None);
		await fixtureControlStatusSender.WaitAsync(CancellationToken.None);
		if (externalDisplayUpdater != null)
		{
			await externalDisplayUpdater.WaitAsync(CancellationToken.None);
		}
	}

	/// <summary>
	/// Maps a folder kind to its path from the current host config. Any other enum value throws
	/// ArgumentException.
	/// </summary>
	private string GetUserFolderPath(UserFolders userFolder)
	{
		return userFolder switch
		{
			UserFolders.Images => configManager.CurrentHostConfig.ImageFolder,
			UserFolders.Transfer => configManager.CurrentHostConfig.TransferFolder,
			UserFolders.Backup => configManager.CurrentHostConfig.BackupFolder,
			_ => throw new ArgumentException(),
		};
	}

	/// <summary>
	/// Combines the name with the folder and rejects it if the full path leaves the folder.
	/// Example: folder "/data/img" and name "../etc/x" resolve to "/data/etc/x", whose relative
	/// path "../etc/x" is rejected. The name "sub/a.png" gives the relative path "sub/a.png" and is
	/// accepted. An empty folder is measured against the current directory.
	/// </summary>
	private static string CombineInFolder(string folder, string name)
	{
		string combined = Path.Combine(folder, name);
		string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
		string relative = Path.GetRelativePath(basePath, Path.GetFullPath(combined));
		// Only ".." or ".." followed by a separator counts as escaping, so a file named "..notes"
		// is still allowed. A rooted relative path comes back when the two paths share no root,
		// such as different drives.
		if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
		{
			throw new ArgumentException("Invalid file name", nameof(name));
		}
		return combined;
	}

	/// <summary>
	/// Lists subfolders first, then files. Each entry's name is cut from the full path by dropping
	/// the folder prefix and one separator. Files get actions by their lower-cased extension; for
	/// example "Show.MP3" becomes ".mp3" and gets Play. Unknown extensions get an empty action
	/// list.
	/// </summary>
	public Task<IList<UserFile>> ListUserFiles(UserFolders userFolder, string subFolder)
	{
		string path = CombineInFolder(GetUserFolderPath(userFolder), subFolder);
		List<UserFile> list = [];
		string[] folders = Directory.GetDirectories(path);
		foreach (string folder in folders)
		{
			string filename = folder[(path.Length + 1)..];
			list.Add(new UserFile()
			{
				Filename = filename,
				IsFolder = true
			});
		}
		string[] files = Directory.GetFiles(path);
		foreach (string file in files)
		{
			string filename = file[(path.Length + 1)..];
			// Automatic database backups are hidden, but only in the Backup folder listing.
			if (userFolder == UserFolders.Backup && filename.StartsWith("AutoDbBackup-", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			List<FileActions> actions = [];
			switch (Path.GetExtension(file).ToLower())
			{
				case ".wav":
				case ".mp3":
				case ".ogg":
				case ".flac":
				case ".aiff":
					actions.Add(FileActions.Play);
					break;
				case ".ssl2":
				case ".lightkeyfxt":
					actions.Add(FileActions.Import);
					break;
				case ".cap":
				case ".pcap":
				case ".pcapng":
				case ".pdrec":
					actions.Add(FileActions.Replay);
					break;
				case ".zip":
					actions.Add(FileActions.RestoreDbBackup);
					break;
			}
			list.Add(new UserFile()
			{
				Filename = filename,
				Bytes = new FileInfo(file).Length,
				IsFolder = false,
				Actions = actions
			});
		}
		return Task.FromResult<IList<UserFile>>(list);
	}

	/// <summary>
	/// The name is resolved directly under the user folder root and deleted. The icon cache entry
	/// for that name is then cleared.
	/// </summary>
	public Task DeleteUserFile(UserFolders userFolder, string subFolder, string filename)
	{
		string path = CombineInFolder(GetUserFolderPath(userFolder), filename);
		File.Delete(path);
		IconHelper.ClearImageCache(filename);

		return Task.CompletedTask;
	}

	public Task<string> GetUserFilePath(UserFolders userFolder, string subFolder, string filename)
	{
		return Task.FromResult(CombineInFolder(GetUserFolderPath(userFolder), filename));
	}

	/// <summary>
	/// Both the old and the new name pass the containment check. File.Move throws if the target
	/// already exists. The cache is cleared for both names, so no stale image is served under
	/// either one.
	/// </summary>
	public Task RenameUserFile(UserFolders userFolder, string subFolder, string filename, string newFilename)
	{
		string folder = GetUserFolderPath(userFolder);
		File.Move(CombineInFolder(folder, filename), CombineInFolder(folder, newFilename));
		IconHelper.ClearImageCache(filename);
		IconHelper.ClearImageCache(newFilename);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Keeps the file name and changes only the root folder it lives in.
	/// </summary>
	public Task MoveUserFile(UserFolders userFolder, string subFolder, string filename, UserFolders newUserFolder)
	{
		string fromPath = GetUserFolderPath(userFolder);
		string toPath = GetUserFolderPath(newUserFolder);
		File.Move(CombineInFolder(fromPath, filename), CombineInFolder(toPath, filename));
		IconHelper.ClearImageCache(filename);

		return Task.CompletedTask;
	}

	/// <summary>
	/// The target name comes from FileUtility.GetAvailableFileName applied to the contained path.
	/// The returned length is read after the flush. On any failure the partial file is removed and
	/// the exception is rethrown.
	/// </summary>
	public async Task<long> SaveUserFile(UserFolders userFolder, string subFolder, string fileName, Stream content)
	{
		string folder = GetUserFolderPath(userFolder);
		string newFilename = FileUtility.GetAvailableFileName(CombineInFolder(folder, fileName));
		log.LogDebug("Storing file {FileName} to {NewFile}", fileName, newFilename);
		long len;
		try
		{
			await using FileStream fs = File.Create(newFilename);
			await content.CopyToAsync(fs);
			await fs.FlushAsync();
			len = fs.Length;
		}
		catch
		{
			if (File.Exists(newFilename))
			{
				File.Delete(newFilename);
			}
			throw;
		}
		log.LogDebug("Clear image cache");
		IconHelper.ClearImageCache(newFilename);

		return len;
	}

	/// <summary>
	/// These counts go straight to the server with no caching.
	/// </summary>
	public Task<int> GetPresetCount() => serverOperations.GetPresetCount();
	public Task<int> GetInputTriggerCount() => serverOperations.GetInputTriggerCount();
	public Task<int> GetOutputEventCount() => serverOperations.GetOutputEventCount();
	public Task<int> GetCueCount() => serverOperations.GetCueCount();
	public Task<int> GetSoundCount() => serverOperations.GetSoundCount();
	public Task<int> GetTimelineCount() => serverOperations.GetTimelineCount();
	public Task<int> GetFixtureCount() => serverOperations.GetFixtureCount();
	/// <summary>
	/// Read synchronously from the fixture player's current state, not from the database.
	/// </summary>
	public Task<bool> HasAnyEnabledFixtures() => Task.FromResult(portOperationManager.FixturePlayer.HasAnyEnabledFixtures);

	/// <summary>
	/// A null cache value means "unknown". The first call asks the server and stores the answer;
	/// later calls return the cached value until something resets it.
	/// </summary>
	public async Task<bool> HasAnyPresets()
	{
		if (databaseCache.HasAnyPresets != null)
		{
			return databaseCache.HasAnyPresets.Value;
		}
		bool hasAnyPresets = await serverOperations.HasAnyPresets();
		databaseCache.HasAnyPresets = hasAnyPresets;

		return hasAnyPresets;
	}
	public Task<bool> HasAnyInputTriggers() => serverOperations.HasAnyInputTriggers();
	public Task<bool> HasAnyOutputEvents() => serverOperations.HasAnyOutputEvents();
	/// <summary>
	/// Relies on GetCustomMenus to fill HasCustomMenus. If the flag is still null afterwards, the
	/// result is false.
	/// </summary>
	public async Task<bool> HasAnyCustomMenus()
	{
		if (databaseCache.HasCustomMenus != null)
		{
			return databaseCache.HasCustomMenus.Value;
		}
		await GetCustomMenus();
		return databaseCache.HasCustomMenus ?? false;
	}
	public Task<bool> HasAnyFavorites() => serverOperations.HasAnyFavorites();

	public async Task<bool> HasAnyCues()
	{
		if (databaseCache.HasAnyCues != null)
		{
			return databaseCache.HasAnyCues.Value;
		}
		bool result = await serverOperations.HasAnyCues();
		databaseCache.HasAnyCues = result;

		return result;
	}
	
	public async Task<bool> HasAnySounds()
	{
		if (databaseCache.HasAnySounds != null)
		{
			return databaseCache.HasAnySounds.Value;
		}
		bool result = await serverOperations.HasAnySounds();
		databaseCache.HasAnySounds = result;

		return result;
	}
	public async Task<bool> HasAnyTimelines()
	{
		if (databaseCache.HasAnyTimelines != null)
		{
			return databaseCache.HasAnyTimelines.Value;
		}
		bool result = await serverOperations.HasAnyTimelines();
		databaseCache.HasAnyTimelines = result;

		return result;
	}

	public Task<IList<CueFadeMask>> ListCueFadeMasks() => serverOperations.ListCueFadeMasks();
	public Task<CueFadeMask> GetCueFadeMask(int cueFadeMaskId) => serverOperations.GetCueFadeMask(cueFadeMaskId);
	/// <summary>
	/// Writes the id assigned by the server back into the mask, then refreshes through the
	/// parameterless UpdateCueFadeMask overload.
	/// </summary>
	public async Task<SaveData> SaveCueFadeMask(CueFadeMask value)
	{
		SaveData result = await serverOperations.SaveCueFadeMask(value);
		value.CueFadeMaskId = result.Id;
		await UpdateCueFadeMask();
		return result;
	}
	public async Task DeleteCueFadeMask(int cueFadeMaskId)
	{
		await serverOperations.DeleteCueFadeMask(cueFadeMaskId);
		await UpdateCueFadeMask();
	}

	/// <summary>
	/// Removes each enabled mask whose CosmosId is a key in usedChannels, then saves one new mask
	/// per key. Example: enabled masks for ids 1 and 2 with usedChannels {1: ...} replace mask 1
	/// and leave mask 2. Disabled masks are never deleted. An empty dictionary only triggers the
	/// refresh.
	/// </summary>
	public async Task UpdateCueFadeMask(IDictionary<int, bool[]> usedChannels)
	{
		IList<CueFadeMask> masks = await serverOperations.ListCueFadeMasks();
		foreach (CueFadeMask mask in masks.Where(x => x.Enabled))
		{
			if (usedChannels.ContainsKey(mask.CosmosId))
			{
				await serverOperations.DeleteCueFadeMask(mask.CueFadeMaskId);
			}
		}
		foreach (KeyValuePair<int, bool[]> cosmosMask in usedChannels)
		{
			CueFadeMask mask = new CueFadeMask
			{
				CosmosId = cosmosMask.Key,
				Bitmask = cosmosMask.Value
			};
			await serverOperations.SaveCueFadeMask(mask);
		}
		await UpdateCueFadeMask();
	}

	/// <summary>
	/// A null input takes the given default, and negatives are clamped. For example, -500 ms
	/// becomes zero, and null with a default of 2000 becomes 2000 ms.
	/// </summary>
	private Milliseconds GetMilliseconds(Milliseconds? input, double defaultValue)
	{
		input ??= Milliseconds.FromMS(defaultValue);

		if (input < Milliseconds.Zero)
		{
			input = Milliseconds.Zero;
		}

		return input.Value;
	}

	public Task FadeOutCue(Milliseconds? fadeOutDuration) => serverOperations.FadeOutCue(GetMilliseconds(fadeOutDuration, DefaultCueFadeOutDurationMS));
	public Task FadeOutSound(Milliseconds? fadeOutDuration) => serverOperations.FadeOutSound(GetMilliseconds(fadeOutDuration, DefaultSoundFadeOutDurationMS));

	public Task CheckDatabase() => localOperations.CheckDatabase();

	/// <summary>
	/// Re-initializes audio from the current host config, so config changes take effect.
	/// </summary>
	public void UpdateAudioManager()
	{
		HostConfig host = configManager.CurrentHostConfig;
		audioManager.Initialize(host.DisableAudio, host.AudioDeviceId, host.GetAudioFrequency(), host.HasAudioBoard);
	}
	/// <summary>
	/// Enters recording with PD control output and blocks the scheduler. The callback handed to the
	/// record manager clears SchedulerBlocked again. The token is a 32-character hex GUID. If the
	/// record trigger lookup fails, it is logged and the session is still returned.
	/// </summary>
	public async Task<string> ActivateWebRecorder(string connectionId)
	{
		IDisposable instance = recordManager.Enter(false, FileOutputOptions.PdControlWithTransfers, configManager.CurrentHostConfig.AcnSourceId,
			ConfigManager.AcnSourceName, () => SchedulerBlocked = false);
		SchedulerBlocked = true;
		string token = Guid.NewGuid().ToString("n");
		webRecorder = new WebRecorderInfo {
			Instance = instance,
			Token = token,
			ConnectionId = connectionId,
		};
		if (RecordInputTriggerId != null)
		{
			try
			{
				InputTrigger trigger = await GetInputTrigger(RecordInputTriggerId.Value);
				webRecorder.InputTrigger = trigger;
			}
			catch (Exception ex)
			{
				log.LogWarning(ex, "Failed to get input trigger id {TriggerId}: {Message}", RecordInputTriggerId, ex.Message);				
			}
		}
		return token;
	}

	/// <summary>
	/// Calls with a stale or foreign token are ignored silently. A matching call also touches the
	/// session's activity.
	/// </summary>
	public void SetRecorderMonitorUniverseId(string? token, int? universeId)
	{
		if (webRecorder != null && webRecorder.Token == token)
		{
			webRecorder.MonitorUniverseId = universeId;
			webRecorder.Touch();
		}
	}

	public void UpdateWebRecorderConnectionId(string token, string connectionId)
	{
		if (webRecorder != null && webRecorder.Token == token)
		{
			webRecorder.ConnectionId = connectionId;
			webRecorder.Touch();
		}
	}

	public void TouchWebRecorderToken(string token)
	{
		if (webRecorder != null && webRecorder.Token == token)
		{
			webRecorder.Touch();
		}
	}

	/// <summary>
	/// A null token releases whatever session exists. Otherwise only the session with the matching
	/// token is released.
	/// </summary>
	public void ReleaseWebRecorder(string? token)
	{
		if (token == null || webRecorder?.Token == token)
		{
			webRecorder?.Instance.Dispose();
			webRecorder = null;
		}
	}

	public bool IsWebRecorderActive(string token)
	{
		return webRecorder != null && webRecorder.Token == token;
	}

	/// <summary>
	/// Only a recorder in RecordReady or RecordTimerActive is finished. The cue is created only if
	/// the recorded file exists. Its name uses the host's current time in the long time pattern,
	/// and its size is the recorded file's length. Returns the saved cue and the recording path, or
	/// two nulls.
	/// </summary>
	public async Task<(Cue? cue, string? filename)> SaveRecorderCue()
	{
		if (recordManager.CurrentState.Value != RecordStates.RecordReady &&
		    recordManager.CurrentState.Value != RecordStates.RecordTimerActive)
		{
			return (null, null);
		}

		recordManager.FinishRecord();
		if (!string.IsNullOrEmpty(recordManager.RecordedFilename) && File.Exists(recordManager.RecordedFilename))
		{
			string time = configManager.CurrentHostConfig.CurrentTime.ToString("T", CultureInfo.DefaultThreadCurrentUICulture);
			Cue newCue = new()
			{
				Name = "Cue " + time,
				Code = await GetNextCueCode(),
				Bytes = new FileInfo(recordManager.RecordedFilename).Length,
				CueType = CueTypes.RecordedCue,
				UsedCosmosIds = []
			};
			await SaveCue(newCue);

			return (newCue, recordManager.RecordedFilename);
		}
		else
		{
			return (null, null);
		}
	}

	/// <summary>
	/// Null or empty data returns null without saving. The DMX dictionary is written as JSON to a
	/// temp file, whose size becomes the cue's Bytes. A given externalId also serves as the cue
	/// Code. The temp file is deleted even if either save throws.
	/// </summary>
	public async Task<Cue?> SaveCueSnapshot(IDictionary<int, byte[]> dmxData, string? name, string? externalId, int? channelStart = null, int? channelEnd = null)
	{
		if (dmxData == null || dmxData.Count == 0)
		{
			return null;
		}
		string tempFilename = Path.GetTempFileName();
		await File.WriteAllTextAsync(tempFilename, JsonConvert.SerializeObject(dmxData));
		string time = configManager.CurrentHostConfig.CurrentTime.ToString("T", CultureInfo.DefaultThreadCurrentUICulture);
		Cue newCue = new()
		{
			Name = name ?? $"Snapshot {time}",
			Code = externalId ?? await GetNextCueCode(),
			Bytes = new FileInfo(tempFilename).Length,
			CueType = CueTypes.Snapshot,
			UsedCosmosIds = dmxData.Keys.ToList(),
			ExternalId = externalId,
			ChannelStart = channelStart,
			ChannelEnd = channelEnd
		};
		try
		{
			await SaveCue(newCue);
			await SaveCueContentAfterAnalysis(tempFilename, newCue, true);
		}
		finally
		{
			File.Delete(tempFilename);
		}

		return newCue;
	}

	/// <summary>
	/// Audit calls are forwarded unchanged: listing and counting go to the server, adding and
	/// setting audit info go to local operations.
	/// </summary>
	public Task<IList<Audit>> ListAudits(int take) => serverOperations.ListAudits(take);
	public Task<int> GetAuditCount() => serverOperations.GetAuditCount();
	public Task<int> AddAudit(AuditTypes type, AuditSources source, int? userId = null, string clientIP = null, string? details = null)
		=> localOperations.AddAudit(type, source, userId, clientIP, details);
	public Task<int?> AddAudit(AuditTypes type, string? details = null)
		=> localOperations.AddAuditSimple(type, details);
	public void SetAuditInfo(int? userId, AuditSources source, string clientIP)
		=> localOperations.SetAuditInfo(userId, source, clientIP);
	public Task<int?> AddAudit(AuditTypes type, IAuditModel auditModel)
		=> localOperations.AddAuditModel(type, auditModel);

	public Task UpdateSoundDetails(int soundId)
	{
		return serverOperations.UpdateSoundDetails(soundId);
	}

	/// <summary>
	/// Sets the force flag and signals the player status and state events, so the sender loops push
	/// a full update. Fixture control is signalled as well.
	/// </summary>
	public void TriggerWebClientUpdate()
	{
		forceWebClientUpdate = true;
		playerStatusForcedUpdate.Set();
		stateChanged.Set();
		fixtureManager.SignalFixtureControlChanged();
	}

	public Task<BackupData> GetBackupDetails(string file)
	{
		return Task.FromResult(backupManager.GetBackupData(file));
	}

	/// <summary>
	/// Scans the cue and sound folders for ".deleted" and ".archive" files whose last write time,
	/// in local time, is before the cutoff. Only successful deletes count towards the totals.
	/// Failures are logged and skipped, so one locked file does not stop the rest.
	/// </summary>
	public (int fileCount, long totalSize) DeleteOldDeletedFiles(DateTime deleteBefore)
	{
		log.LogInformation("Delete old deleted files prior to {DeleteBefore:d}", deleteBefore);
		List<string> folders =
		[
			configManager.CurrentHostConfig.CueFolder,
			configManager.CurrentHostConfig.SoundFolder		
		];
		int fileCount = 0;
		long totalSize = 0;
		foreach (string folder in folders)
		{
			List<string> files =
			[
				..Directory.GetFiles(folder, "*.deleted"),
				..Directory.GetFiles(folder, "*.archive")
			];

			foreach (string file in files)
			{
				FileInfo fileInfo = new FileInfo(file);
				if (fileInfo.LastWriteTime < deleteBefore)
				{
					try
					{
						log.LogInformation("Deleting old file {File}, {FileByte:N0} bytes", file, fileInfo.Length);
						File.Delete(file);
						fileCount++;
						totalSize += fileInfo.Length;
					}
					catch (Exception ex)
					{
						log.LogWarning(ex, "Failed to delete file {File}: {Message}", file, ex.Message);						
					}
				}
			}
		}
		return (fileCount, totalSize);
	}

	/// <summary>
	/// Soft-deleted records are purged on the server side, and the count it reports is returned.
	/// </summary>
	public async Task<int> DeleteOldDeletedRecords(DateTime deleteBefore)
	{
		log.LogInformation("Delete old deleted records prior to {DeleteBefore:d}", deleteBefore);
		return await serverOperations.DeleteSoftDeleted(deleteBefore);
	}
}
