// Stand-in for the game's quests (Assembly-CSharp): quest items with their progress and log, and the
// world's quest events with their stacks.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Quest : Item
{
    public QuestProgress m_questProgress;

    public override bool IsStackable { get { return false; } }

    private void Awake()
    {
        m_questProgress = GetComponent<QuestProgress>();
    }
}

public enum QuestLogEntrySignatureType { WithTimeStamp, NoTimeStamp }

public class QuestLogEntrySignature
{
    public string UID;
    public string Text;
    public QuestLogEntrySignatureType Type;
}

public class QuestLogEntry
{
    public QuestLogEntrySignature Signature;
    public bool DisplayTime;

    /// <summary>
    /// Rebuilds an entry sent by the host: "signatureUID|displayTime".
    /// </summary>
    public static QuestLogEntry CreateEntryFromNetworkData(string _networkData)
    {
        string[] parts = _networkData.Split('|');
        return new QuestLogEntry { Signature = new QuestLogEntrySignature { UID = parts[0] }, DisplayTime = bool.Parse(parts[1]) };
    }
}

public class QuestProgress : MonoBehaviour
{
    public enum ProgressState { NONE, ONGOING, COMPLETED, FAILED }

    public ProgressState m_progressState;
    public QuestLogEntrySignature[] m_logSignatures = new QuestLogEntrySignature[0];
    public List<QuestLogEntry> m_logEntries = new List<QuestLogEntry>();

    private void Awake()
    {
        m_logEntries = new List<QuestLogEntry>();
    }

    public QuestLogEntrySignature GetLogSignature(string _signatureUID)
    {
        return m_logSignatures.FirstOrDefault(s => s.UID == _signatureUID);
    }

    /// <summary>
    /// Writes the entry under its UID in the quest log; a second update of the same UID replaces it.
    /// </summary>
    public void UpdateLogEntry(string _uid, bool _displayTime, QuestLogEntrySignature _signature)
    {
        var entry = new QuestLogEntry { Signature = _signature, DisplayTime = _displayTime };
        int index = m_logEntries.FindIndex(e => e.Signature.UID == _uid);
        if (index >= 0)
        {
            m_logEntries[index] = entry;
        }
        else
        {
            m_logEntries.Add(entry);
        }
    }

    public void DisableQuest(ProgressState _state)
    {
        m_progressState = _state;
    }
}

public class QuestEventSignature
{
    public string EventUID;
    public string EventName;
    public string Description;
    public string FamilyName;

    public QuestEventSignature(string eventUID)
    {
        EventUID = eventUID;
    }
}

/// <summary>
/// Every quest event the game knows, by UID; one the data does not hold yet is made on demand.
/// </summary>
public static class QuestEventDictionary
{
    private static readonly Dictionary<string, QuestEventSignature> s_events = new Dictionary<string, QuestEventSignature>();

    public static void RegisterEvent(QuestEventSignature _event)
    {
        s_events[_event.EventUID] = _event;
    }

    public static QuestEventSignature GetQuestEvent(string _eventUID)
    {
        if (!s_events.TryGetValue(_eventUID, out QuestEventSignature signature))
        {
            signature = new QuestEventSignature(_eventUID);
            RegisterEvent(signature);
        }
        return signature;
    }
}

public class QuestEventManager
{
    public static QuestEventManager Instance { get; } = new QuestEventManager();

    private readonly Dictionary<string, int> m_currentEvents = new Dictionary<string, int>();

    public bool HasQuestEvent(QuestEventSignature _eventSignature)
    {
        return _eventSignature != null && GetEventCurrentStack(_eventSignature.EventUID) > 0;
    }

    public bool AddEvent(QuestEventSignature _event, int _stackAmount)
    {
        m_currentEvents[_event.EventUID] = GetEventCurrentStack(_event.EventUID) + _stackAmount;
        return true;
    }

    public int GetEventCurrentStack(string _eventUID)
    {
        return m_currentEvents.TryGetValue(_eventUID, out int stack) ? stack : 0;
    }

    public void RemoveEvent(string _eventUID)
    {
        m_currentEvents.Remove(_eventUID);
    }
}
