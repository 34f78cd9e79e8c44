// Stand-in for the game's menus, notifications, trainers and interactions (Assembly-CSharp). Nothing
// is drawn: what a menu would show is kept as plain state.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NotificationPanel
{
    public readonly List<string> Shown = new List<string>();

    public void ShowNotification(string _text, float _displayTime)
    {
        Shown.Add(_text);
        Debug.Log("[Notification] " + _text);
    }
}

public class CharacterUI : MonoBehaviour
{
    public enum MenuScreens { None, Inventory, Equipment, QuestLog, Skills, Stats, Crafting, Shop }

    public Character TargetCharacter;
    public NotificationPanel NotificationPanel = new NotificationPanel();
    public readonly List<string> InfoNotifications = new List<string>();
    public MenuScreens m_currentMenu;

    public void ShowInfoNotification(string _message)
    {
        InfoNotifications.Add(_message);
        Debug.Log("[Info] " + _message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMenu(MenuScreens _menu)
    {
        m_currentMenu = _menu;
    }
}

public class BlackFade
{
    public static BlackFade Instance { get; } = new BlackFade();
    public bool Faded;

    public void StartFade(bool _fadeToBlack)
    {
        Faded = _fadeToBlack;
    }
}

public class MerchantCart
{
    public readonly List<ItemQuantity> ItemsInCart = new List<ItemQuantity>();
}

public class Merchant
{
    public MerchantCart SellCart = new MerchantCart();
    public int SilverItemID = 9000010;
}

public class ShopMenu
{
    public Character LocalCharacter;
    public Merchant m_merchant = new Merchant();

    /// <summary>
    /// The player sells the cart: the items leave the inventory and the silver comes in.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConfirmTransaction()
    {
        foreach (ItemQuantity sold in m_merchant.SellCart.ItemsInCart.ToList())
        {
            sold.Item.RemoveQuantity(sold.Quantity);
            LocalCharacter.Inventory.ReceiveItemReward(m_merchant.SilverItemID, sold.Quantity, false);
        }
        m_merchant.SellCart.ItemsInCart.Clear();
    }
}

public class CraftingMenu
{
    public Character LocalCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateResult(ItemReferenceQuantity _result, int resultMultiplier)
    {
        LocalCharacter.Inventory.ReceiveItemReward(_result.RefItem.ItemID, _result.Quantity * resultMultiplier, false);
    }
}

public class SkillSlot
{
    public Skill Skill;
}

public class SkillTreeSlotDisplay
{
    public Character LocalCharacter;
    public SkillSlot FocusedSkillSlot;
}

public class SkillUnlockRequirementDisplay
{
    public string m_lblName;
    public string m_lblDescription;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshDisplay(SkillTreeSlotDisplay _display)
    {
        m_lblName = _display.FocusedSkillSlot.Skill.Name;
        m_lblDescription = _display.FocusedSkillSlot.Skill.m_localizedDescription;
    }
}

public class TrainerPanel
{
    public Character LocalCharacter;
    public SkillTreeSlotDisplay m_selectedSlot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillSlotClicked(SkillTreeSlotDisplay _slotDisplay)
    {
        m_selectedSlot = _slotDisplay;
    }
}

public class Trainer : MonoBehaviour
{
    public UID m_skillTreeUID;
}

public class StartingEquipment : MonoBehaviour { }

public class InteractionBase : MonoBehaviour
{
    public virtual void Activate(Character _character) { }
}

public class InteractionTrainerDialogue : InteractionBase
{
    public Character m_lastTalker;

    public override void Activate(Character _character)
    {
        m_lastTalker = _character;
    }
}

public class InteractionActivator : MonoBehaviour
{
    public InteractionBase BasicInteraction;
}

public class InteractionTriggerBase : MonoBehaviour
{
    public MonoBehaviour CurrentTriggerManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryActivateBasicAction(Character _character, int _toggleState)
    {
        if (CurrentTriggerManager is InteractionActivator activator && activator.BasicInteraction)
        {
            activator.BasicInteraction.Activate(_character);
        }
    }
}
