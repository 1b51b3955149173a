/*
 * Keeps the help chat's messages in one JSON file under the user's application-data folder,
 * converting between ChatMessage and a flat record with a string timestamp and a string status.
 * The constructor fixes the file path and may copy a legacy file over once. LoadMessages reads the
 * file back and drops anything older than 24 hours. SaveMessages writes it, either directly or
 * through DebouncedSaveAsync, which waits 500 ms and lets a newer call cancel an older one. Every
 * load failure, from a missing file to bad JSON, ends in a single greeting message, so callers
 * always get a non-empty list. ClearHistory is the only member that lets an I/O error escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalriRia.Models;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services
{
    /// <summary>
    /// Service for persisting AI chat history to JSON file
    /// </summary>
    public class ChatPersistenceService
    {
        /// <summary>
        /// File name shared by the current and legacy folders, so the migration copy keeps the name
        /// unchanged.
        /// </summary>
        private const string FileName = "chat_history.json";
        private const int DebounceSaveDelayMs = 500; // 500ms debounce for bursty changes
        /// <summary>
        /// Messages stamped earlier than now minus 24 hours are dropped on load and filtered out on
        /// save.
        /// </summary>
        private static readonly TimeSpan MessageTtl = TimeSpan.FromHours(24);

        /// <summary>
        /// Text of the single message GetDefaultMessages returns whenever no history can be loaded.
        /// </summary>
        public const string WelcomeText = "Здравствуйте! 👋 Опишите, что случилось, или выберите вопрос ниже — помогу.";
        private readonly string _filePath;
        /// <summary>
        /// Token source of the pending debounced save; each new DebouncedSaveAsync call cancels it
        /// and replaces it.
        /// </summary>
        private CancellationTokenSource? _debounceCts;
        /// <summary>
        /// Guards the swaps of _debounceCts between overlapping debounced-save calls.
        /// </summary>
        private readonly object _lock = new();

        public ChatPersistenceService()
        {
            // Older installs kept the history under a "MivoVex" folder; copy it
            // into our own folder once, when no history exists there yet.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var appDataDir = Path.Combine(appData, "TalriRia");
            // The folder must exist before the copy below, because File.Copy does not create the
            // target directory.
            if (!Directory.Exists(appDataDir))
            {
                Directory.CreateDirectory(appDataDir);
                FileLogger.Instance.LogInfo("ChatPersistenceService", $"Created directory: {appDataDir}");
            }

            var legacyPath = Path.Combine(appData, "MivoVex", FileName);
            _filePath = Path.Combine(appDataDir, FileName);

            // Copying only when the new file is absent means an existing history is never
            // overwritten, and the legacy file is left where it is.
            if (File.Exists(legacyPath) && !File.Exists(_filePath))
            {
                // Any copy failure is swallowed; the service then starts with no history file and
                // LoadMessages returns the greeting.
                try
                {
                    File.Copy(legacyPath, _filePath);
                    FileLogger.Instance.LogInfo("ChatPersistenceService", "Migrated chat history from MivoVex to TalriRia");
                }
                catch { }
            }

            FileLogger.Instance.LogInfo("ChatPersistenceService", $"Initialized with file path: {_filePath}");
        }

        /// <summary>
        /// Load messages from persisted file. Falls back to a single welcome message.
        /// </summary>
        public List<ChatMessage> LoadMessages()
        {
            try
            {
                // Three early fallbacks return the greeting instead of an empty list: a missing
                // file, a blank file, and a null or empty array.
                if (!File.Exists(_filePath))
                {
                    FileLogger.Instance.LogInfo("ChatPersistenceService", "Chat history file not found, returning default greeting");
                    return GetDefaultMessages();
                }

                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    FileLogger.Instance.LogWarning("ChatPersistenceService", "Chat history file is empty");
                    return GetDefaultMessages();
                }

                // The JsonPropertyName attributes already fix the key names; case-insensitive
                // matching also lets keys with other casing bind.
                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    PropertyNameCaseInsensitive = true
                };

                var persistedMessages = JsonSerializer.Deserialize<List<PersistedChatMessage>>(json, options);
                if (persistedMessages == null || persistedMessages.Count == 0)
                {
                    FileLogger.Instance.LogWarning("ChatPersistenceService", "Failed to deserialize or empty list");
                    return GetDefaultMessages();
                }

                // Convert to ChatMessage, applying status if present
                var messages = persistedMessages.Select(pm =>
                {
                    // A timestamp that fails to parse becomes the load time, so such a message
                    // always survives the retention filter below.
                    var message = new ChatMessage
                    {
                        Text = pm.Text ?? string.Empty,
                        IsUser = pm.IsUser,
                        Timestamp = DateTime.TryParse(pm.Timestamp, out var ts) ? ts : DateTime.Now
                    };
                    // A missing or unknown status string leaves Status at the ChatMessage default
                    // instead of failing the load.
                    if (Enum.TryParse<MessageStatus>(pm.Status, out var status))
                    {
                        message.Status = status;
                    }
                    message.IsError = pm.IsError;
                    message.ErrorMessage = pm.ErrorMessage;
                    return message;
                }).ToList();

                // Retention: drop messages older than MessageTtl at load so stale
                // conversations don't accumulate.
                var cutoff = DateTime.Now - MessageTtl;
                var originalCount = messages.Count;
                // Example: loaded at 10:00, the cutoff is 10:00 the previous day; a message
                // stamped 09:59 that day is dropped, and one stamped exactly at the cutoff is
                // kept.
                messages = messages.Where(m => m.Timestamp >= cutoff).ToList();
                if (messages.Count < originalCount)
                {
                    FileLogger.Instance.LogInfo("ChatPersistenceService", $"Retention: dropped {originalCount - messages.Count} message(s) older than 24h");
                }

                // If retention removed every message, the caller still gets the greeting.
                if (messages.Count == 0)
                {
                    return GetDefaultMessages();
                }

                FileLogger.Instance.LogInfo("ChatPersistenceService", $"Loaded {messages.Count} messages from file");
                return messages;
            }
            catch (JsonException ex)
            {
                // Malformed JSON and any other failure, such as an I/O error, both fall back to
                // the greeting; nothing is rethrown.
                FileLogger.Instance.LogError("ChatPersistenceService", "JSON deserialization failed", ex);
                return GetDefaultMessages();
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", "Failed to load messages", ex);
                return GetDefaultMessages();
            }
        }

        /// <summary>
        /// Save messages to file
        /// </summary>
        public void SaveMessages(List<ChatMessage> messages)
        {
            try
            {
                // A null or empty list writes nothing, so the file keeps its previous content.
                if (messages == null || messages.Count == 0)
                {
                    FileLogger.Instance.LogWarning("ChatPersistenceService", "Attempted to save empty message list");
                    return;
                }

                // Save-time retention as well: only messages from the last 24h
                // are written. If none are that recent, all messages are kept.
                var cutoff = DateTime.Now - MessageTtl;
                var activeMessages = messages.Where(m => m.Timestamp >= cutoff).ToList();
                // Example: three messages all from two days ago pass no cutoff, so all three are
                // written, and the next LoadMessages still drops them and shows the greeting.
                if (activeMessages.Count == 0)
                {
                    activeMessages = messages;
                }

                // Timestamps are written in the round-trip "o" format and Status as the enum name,
                // which are the forms LoadMessages parses back.
                var persistedMessages = activeMessages.Select(m => new PersistedChatMessage
                {
                    Text = m.Text,
                    IsUser = m.IsUser,
                    Timestamp = m.Timestamp.ToString("o"),
                    Status = m.Status.ToString(),
                    IsError = m.IsError,
                    ErrorMessage = m.ErrorMessage
                }).ToList();

                var options = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                };

                var json = JsonSerializer.Serialize(persistedMessages, options);
                // The whole file is replaced on every save; errors are logged and swallowed by the
                // catch below.
                File.WriteAllText(_filePath, json);

                FileLogger.Instance.LogInfo("ChatPersistenceService", $"Saved {activeMessages.Count} messages to file");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", "Failed to save messages", ex);
            }
        }

        /// <summary>
        /// Debounced save - coalesces bursty changes with 500ms delay
        /// </summary>
        public async Task DebouncedSaveAsync(List<ChatMessage> messages)
        {
            // Cancelling the previous source makes its pending Task.Delay throw, so only the last
            // call in a burst reaches SaveMessages. Example: calls at 0, 200 and 400 ms produce
            // one save at about 900 ms.
            lock (_lock)
            {
                _debounceCts?.Cancel();
                _debounceCts = new CancellationTokenSource();
            }

            try
            {
                CancellationToken token;
                lock (_lock)
                {
                    token = _debounceCts.Token;
                }

                // A cancelled token makes Task.Delay throw TaskCanceledException, which the first
                // catch treats as normal.
                await Task.Delay(DebounceSaveDelayMs, token);
                // The list is passed by reference, so the save writes its contents as they stand
                // when the delay ends, not when the call was made.
                SaveMessages(messages);
                FileLogger.Instance.LogInfo("ChatPersistenceService", "Debounced save completed");
            }
            catch (TaskCanceledException)
            {
                // Expected when new save is triggered
                FileLogger.Instance.LogInfo("ChatPersistenceService", "Debounced save cancelled (new save triggered)");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", "Debounced save failed", ex);
            }
        }

        /// <summary>
        /// Clear chat history (delete file)
        /// </summary>
        public void ClearHistory()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                    FileLogger.Instance.LogInfo("ChatPersistenceService", "Chat history cleared");
                }
                else
                {
                    FileLogger.Instance.LogInfo("ChatPersistenceService", "Chat history file not found, nothing to clear");
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", "Failed to clear chat history", ex);
                // Unlike the other members, a delete failure is rethrown after logging, so the
                // caller learns that the history may still be on disk.
                throw;
            }
        }

        /// <summary>
        /// Get default greeting message
        /// </summary>
        private List<ChatMessage> GetDefaultMessages()
        {
            // A new list on every call, stamped with the current time so the greeting falls inside
            // the retention window.
            return new List<ChatMessage>
            {
                new ChatMessage
                {
                    Text = WelcomeText,
                    IsUser = false,
                    Timestamp = DateTime.Now
                }
            };
        }

        /// <summary>
        /// Check if file exists
        /// </summary>
        public bool HistoryExists()
        {
            return File.Exists(_filePath);
        }

        /// <summary>
        /// Get file size in bytes (for diagnostics)
        /// </summary>
        public long GetHistoryFileSize()
        {
            try
            {
                // Returns 0 both for a missing file and for a failure, so a 0 doesn't tell those
                // cases apart.
                if (!File.Exists(_filePath)) return 0;
                var fileInfo = new FileInfo(_filePath);
                return fileInfo.Length;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", "Failed to get file size", ex);
                return 0;
            }
        }
    }

    /// <summary>
    /// Model for persisting chat messages to JSON
    /// </summary>
    internal class PersistedChatMessage
    {
        /// <summary>
        /// Timestamp and Status are stored as strings, so a bad value is handled per message by the
        /// TryParse calls in LoadMessages and does not fail the whole file.
        /// </summary>
        [JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;

        [JsonPropertyName("isUser")]
        public bool IsUser { get; set; }

        [JsonPropertyName("timestamp")]
        public string Timestamp { get; set; } = string.Empty;

        /// <summary>
        /// Default used when the key is absent from the JSON.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "Sent";

        [JsonPropertyName("isError")]
        public bool IsError { get; set; }

        [JsonPropertyName("errorMessage")]
        public string? ErrorMessage { get; set; }
    }
}
