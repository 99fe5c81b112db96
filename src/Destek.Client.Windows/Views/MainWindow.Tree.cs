/*
 * Node types for the device tree. Root areas hold customers and devices, customer nodes hold
 * devices, and company-user nodes hold users. TreeNode gives each expandable node an expanded
 * state that raises PropertyChanged and an ExpandedChanged callback, and a prefixed Key string
 * that identifies it. DeviceNode and UserNode are leaf wrappers around DTOs and have no expand
 * state. The Online and Total counts are plain properties that raise no notification, so Header
 * shows current values only when it is read again.
 */
using System.ComponentModel;
using System.Windows;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>Cihaz ağacının düğümü: kök alan → müşteri → cihaz.</summary>
public abstract class TreeNode : INotifyPropertyChanged
{
    public abstract string Key { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Düğüm açılıp kapandığında çağrılır.</summary>
    public Action<TreeNode, bool>? ExpandedChanged { get; set; }

    /// <summary>
    /// Nodes start expanded unless InitExpanded sets them otherwise.
    /// </summary>
    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Setting the same value is a no-op, so neither event fires.
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
            // Raised after PropertyChanged, carrying the new state.
            ExpandedChanged?.Invoke(this, value);
        }
    }

    /// <summary>Sets the initial expanded state without raising any events.</summary>
    public void InitExpanded(bool v) => _isExpanded = v;
}

/// <summary>Ağacın kök alanı; altında müşteriler ve cihazlar.</summary>
public sealed class RootNode : TreeNode
{
    private readonly string _key;
    private readonly string _title;
    public RootNode(string key, string title)
    {
        _key = key;
        _title = title;
        Children = new();
    }

    /// <summary>
    /// For example, key "x" gives "kök:x".
    /// </summary>
    public override string Key => "kök:" + _key;
    /// <summary>
    /// Typed as object so it can mix customer and device entries.
    /// </summary>
    public List<object> Children { get; }
    public int Online { get; set; }
    public int Total { get; set; }
    public string Title => _title;
    /// <summary>
    /// Title "Cihazlar" with Online 3 and Total 10 gives "Cihazlar (3) (10)".
    /// </summary>
    public string Header => $"{_title} ({Online}) ({Total})";
}

public sealed class CustomerNode : TreeNode
{
    private readonly string _scope;
    public CustomerNode(string name, string scope = "müşteriler")
    {
        _scope = scope;
        Name = name;
        Devices = new();
    }

    public string Name { get; }
    /// <summary>
    /// With the default scope, "Acme" gives "müşteri:Acme"; with scope "ortak" it gives
    /// "ortak|müşteri:Acme", so the same customer name in different areas yields distinct keys.
    /// </summary>
    public override string Key => _scope == "müşteriler"
        ? "müşteri:" + Name           // Müşteriler alanında kapsam öneki yok.
        : _scope + "|müşteri:" + Name;

    public List<DeviceNode> Devices { get; }
    public int Online { get; set; }
    public int Total { get; set; }
    public string Title => Name;

    public string Header => $"{Name} ({Online}) ({Total})";
}

/// <summary>Ağaçtaki kayıtlı cihaz.</summary>
public sealed class DeviceNode
{
    public DeviceNode(SavedDeviceDto dto) => Dto = dto;
    public SavedDeviceDto Dto { get; }
}

/// <summary>Yetkililer altındaki kullanıcı; CanRequest ise çift tıklama bağlantı isteği gönderir.</summary>
public sealed class UserNode
{
    public UserNode(ColleagueDto user, bool canRequest)
    {
        User = user;
        CanRequest = canRequest;
    }

    public ColleagueDto User { get; }
    public bool CanRequest { get; }
}

/// <summary>Yetkililer altında başka bir firmanın kullanıcıları (sistem yöneticisi görür).</summary>
public sealed class CompanyUsersNode : TreeNode
{
    public CompanyUsersNode(string company) => Title = company;

    /// <summary>
    /// The company title makes each company's user group key unique within the authorized-users
    /// area.
    /// </summary>
    public override string Key => "yetkililer|firma:" + Title;
    public string Title { get; }
    public List<UserNode> Users { get; } = new();
    public int Online { get; set; }
    public int Total { get; set; }
}
