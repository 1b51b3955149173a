/*
 * Persists the support chat transcript as an indented camelCase JSON array in a file under the
 * user's ApplicationData folder, and restores it on load. The constructor fixes the path, creating
 * the folder and copying the file over from a sibling folder when only that copy exists. Load and
 * save convert between ChatMessage and the string-typed PersistedChatMessage, and both drop
 * entries older than 24 hours. DebouncedSaveAsync coalesces rapid saves through a shared
 * CancellationTokenSource. LoadMessages returns at least one message on every path, falling back
 * to a single welcome message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Models;

namespace TalriRia.Services
{
    public class ChatPersistenceService
    {
        public const string WelcomeText = "Здравствуйте! 👋 Опишите, что случилось, или выберите вопрос ниже — помогу.";
        private const string FileName = "chat_history.json";
        private const int DebounceSaveDelayMs = 500;
        /// <summary>
        /// One retention window shared by LoadMessages and SaveMessages, so the filtering on both
        /// sides agrees.
        /// </summary>
        private static readonly TimeSpan MessageTtl = TimeSpan.FromHours(24);
        
        private readonly string _filePath;
        /// <summary>
        /// Token source of the most recent pending debounced save. Each DebouncedSaveAsync call
        /// cancels and replaces it under _lock.
        /// </summary>
        private CancellationTokenSource? _debounceCts;
        private readonly object _lock = new();

        public ChatPersistenceService()
        {
            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string mivoVexDir = Path.Combine(appDataDir, "TalriRia");
            if (!Directory.Exists(mivoVexDir))
            {
                Directory.CreateDirectory(mivoVexDir);
                FileLogger.Instance.LogInfo("ChatPersistenceService", $"Created directory: {mivoVexDir}");
            }
            string oldPath = Path.Combine(appDataDir, "MivoVex", FileName);
            string newPath = Path.Combine(mivoVexDir, FileName);
            // Copies only when the target is missing, so an existing history is never overwritten.
            // A failed copy is ignored, and loading then falls back to the greeting.
            if (File.Exists(oldPath) && !File.Exists(newPath))
            {
                try { File.Copy(oldPath, newPath); FileLogger.Instance.LogInfo("ChatPersistenceService", "Migrated chat history from MivoVex to TalriRia"); } catch { }
            }

            _filePath = Path.Combine(mivoVexDir, FileName);
            FileLogger.Instance.LogInfo("ChatPersistenceService", $"Initialized with file path: {_filePath}");
        }

        public List<ChatMessage> LoadMessages()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    FileLogger.Instance.LogInfo("ChatPersistenceService", "Chat history file not found, returning default greeting");
                    return GetDefaultMessages();
                }

                // Reads the whole file synchronously. A file containing only whitespace counts as
                // empty below.
                var json = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    FileLogger.Instance.LogWarning("ChatPersistenceService", "Chat history file is empty");
                    return GetDefaultMessages();
                }

                // Case-insensitive matching plus the explicit JsonPropertyName attributes let the
                // keys written by SaveMessages read back.
                var persistedMessages = JsonSerializer.Deserialize<List<PersistedChatMessage>>(json, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    PropertyNameCaseInsensitive = true
                });

                if (persistedMessages == null || persistedMessages.Count == 0)
                {
                    FileLogger.Instance.LogWarning("ChatPersistenceService", "Failed to deserialize or empty list");
                    return GetDefaultMessages();
                }

                var loadedMessages = persistedMessages.Select(pm =>
                {
                    var msg = new ChatMessage
                    {
                        Text = pm.Text ?? string.Empty,
                        IsUser = pm.IsUser,
                        Timestamp = DateTime.TryParse(pm.Timestamp, out var ts) ? ts : DateTime.Now
                    };
                    
                    // An unknown status string leaves the ChatMessage's default Status in place
                    // instead of failing the load.
                    if (Enum.TryParse<MessageStatus>(pm.Status, out var status))
                    {
                        msg.Status = status;
                    }
                    
                    msg.IsError = pm.IsError;
                    msg.ErrorMessage = pm.ErrorMessage;
                    
                    return msg;
                }).ToList();

                // Prune messages older than the retention window.
                var cutoff = DateTime.Now - MessageTtl;
                // For example, at 12:00 the cutoff is 12:00 the previous day, so a message from
                // 11:59 that day is dropped and one from 12:01 is kept.
                int before = loadedMessages.Count;
                loadedMessages = loadedMessages.Where(m => m.Timestamp >= cutoff).ToList();
                if (loadedMessages.Count < before)
                    FileLogger.Instance.LogInfo("ChatPersistenceService",
                        $"Retention: dropped {before - loadedMessages.Count} message(s) older than 24h");

                // If every message has expired, the greeting is returned instead of an empty list.
                if (loadedMessages.Count == 0)
                    return GetDefaultMessages();

                FileLogger.Instance.LogInfo("ChatPersistenceService", $"Loaded {loadedMessages.Count} messages from file");
                return loadedMessages;
            }
            catch (JsonException jex)
            {
                // Both catch blocks return the greeting, and the separate JsonException branch
                // only changes the log message.
                FileLogger.Instance.LogError("ChatPersistenceService", $"JSON deserialization failed", jex);
                return GetDefaultMessages();
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", $"Failed to load messages", ex);
                return GetDefaultMessages();
            }
        }

        public void SaveMessages(List<ChatMessage> messages)
        {
            try
            {
                // A null or empty list writes nothing, leaving the previous file intact. Use
                // ClearHistory to remove history.
                if (messages == null || messages.Count == 0)
                {
                    FileLogger.Instance.LogWarning("ChatPersistenceService", "Attempted to save empty message list");
                    return;
                }

                // Drop messages older than the TTL before writing — same window
                // LoadMessages applies, so a restart never resurrects old ones.
                var cutoff = DateTime.Now - MessageTtl;
                var toSave = messages.Where(m => m.Timestamp >= cutoff).ToList();
                // When every message has expired, the unfiltered list is written. The next
                // LoadMessages then prunes it all and returns the greeting.
                if (toSave.Count == 0)
                    toSave = messages; // never write an empty list over history

                // Timestamps are written with the round-trip "o" format and Status as the enum
                // name, the forms LoadMessages parses back.
                var persistedMessages = toSave.Select(m => new PersistedChatMessage
                {
                    Text = m.Text,
                    IsUser = m.IsUser,
                    Timestamp = m.Timestamp.ToString("o"),
                    Status = m.Status.ToString(),
                    IsError = m.IsError,
                    ErrorMessage = m.ErrorMessage
                }).ToList();

                var json = JsonSerializer.Serialize(persistedMessages, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true
                });

                // Replaces the whole file contents with the serialized list.
                File.WriteAllText(_filePath, json);
                FileLogger.Instance.LogInfo("ChatPersistenceService", $"Saved {toSave.Count} messages to file");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers cannot tell that a save failed.
                FileLogger.Instance.LogError("ChatPersistenceService", $"Failed to save messages", ex);
            }
        }

        public async Task DebouncedSaveAsync(List<ChatMessage> messages)
        {
            // Cancelling the previous source makes that call's Task.Delay throw
            // TaskCanceledException, so it skips its save. For example, calls at 0, 200 and 350 ms
            // leave only the third to write, at about 850 ms.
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

                await Task.Delay(DebounceSaveDelayMs, token);
                
                // Saves the list instance passed in, as it stands when the delay ends.
                SaveMessages(messages);
                FileLogger.Instance.LogInfo("ChatPersistenceService", "Debounced save completed");
            }
            catch (TaskCanceledException)
            {
                // Cancellation is the normal outcome for every superseded call, so it is logged as
                // info rather than as an error.
                FileLogger.Instance.LogInfo("ChatPersistenceService", "Debounced save cancelled (new save triggered)");
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", $"Debounced save failed", ex);
            }
        }

        /// <summary>
        /// Unlike the other methods, this rethrows after logging, so callers must handle failures.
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
                FileLogger.Instance.LogError("ChatPersistenceService", $"Failed to clear chat history", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a new list on each call, stamped with the current time, so callers can modify the
        /// result freely.
        /// </summary>
        private List<ChatMessage> GetDefaultMessages()
        {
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

        public bool HistoryExists()
        {
            return File.Exists(_filePath);
        }

        /// <summary>
        /// Returns 0 both for a missing file and on error, so 0 does not distinguish the two.
        /// </summary>
        public long GetHistoryFileSize()
        {
            try
            {
                if (!File.Exists(_filePath))
                    return 0;

                var fileInfo = new FileInfo(_filePath);
                return fileInfo.Length;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("ChatPersistenceService", $"Failed to get file size", ex);
                return 0;
            }
        }
    }

    /// <summary>
    /// Timestamp and Status are plain strings, so any string value deserializes. LoadMessages then
    /// interprets them with TryParse fallbacks.
    /// </summary>
    internal class PersistedChatMessage
    {
        [System.Text.Json.Serialization.JsonPropertyName("text")]
        public string Text { get; set; } = string.Empty;
        
        [System.Text.Json.Serialization.JsonPropertyName("isUser")]
        public bool IsUser { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
        public string Timestamp { get; set; } = string.Empty;
        
        /// <summary>
        /// This default is used when an entry lacks the "status" key.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; } = "Sent";
        
        [System.Text.Json.Serialization.JsonPropertyName("isError")]
        public bool IsError { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("errorMessage")]
        public string? ErrorMessage { get; set; }
    }
}
