// Stand-in for FairyGUI, the UI library compiled into the game; it is not served by any registry.
// A working control tree with only the members the plug-in and the host call. A button's or
// label's title writes its "title" GTextField, which writes its TextField, so text patches see
// every label; hovering shows a control's tooltips through GRoot.ShowTooltips into the default
// tooltip window; Window.Show shows its contentPane; UIPackage.GetItemAsset loads an image item
// through LoadImage. Every member that the plug-in patches is kept from inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FairyGUI
{
    public enum AutoSizeType { None, Both, Height, Shrink, Ellipsis }
    public enum AlignType { Left, Center, Right }
    public enum VertAlignType { Top, Middle, Bottom }
    public enum ButtonMode { Common, Check, Radio }
    public enum PackageItemType { Image, MovieClip, Sound, Component, Atlas, Font, Misc }

    public class TextFormat
    {
        public int lineSpacing;
    }

    /// <summary>The display object behind a GTextField: what the player sees.</summary>
    public class TextField
    {
        private string _text = string.Empty;
        public GObject gOwner { get; internal set; }

        public string text
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value ?? string.Empty; }
        }

        public string htmlText
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value ?? string.Empty; }
        }
    }

    public class GObject
    {
        private string _tooltips;

        public string id { get; set; }
        public string name { get; set; }
        public GComponent parent { get; internal set; }
        public PackageItem packageItem { get; set; }
        public object data2;
        public object data4;
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public float scaleX { get; private set; } = 1f;
        public float scaleY { get; private set; } = 1f;
        public bool isDisposed { get; private set; }

        /// <summary>"ui://" + package id + item id, or null for an object not made from a package item.</summary>
        public string resourceURL
        {
            get { return packageItem == null || packageItem.owner == null ? null : "ui://" + packageItem.owner.id + packageItem.id; }
        }

        public string tooltips
        {
            get { return _tooltips; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _tooltips = value; }
        }

        public void SetScale(float sx, float sy) { scaleX = sx; scaleY = sy; }

        /// <summary>The pointer enters the object: its tooltip, if any, is shown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void __rollOver()
        {
            if (!string.IsNullOrEmpty(tooltips) && GRoot.inst != null) GRoot.inst.ShowTooltips(tooltips);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
            if (parent != null) parent.RemoveChild(this);
            isDisposed = true;
        }
    }

    public class GComponent : GObject
    {
        private readonly List<GObject> _children = new List<GObject>();

        public int numChildren { get { return _children.Count; } }
        public GObject GetChildAt(int index) { return _children[index]; }

        public GObject GetChild(string name)
        {
            for (int i = 0; i < _children.Count; i++) if (_children[i].name == name) return _children[i];
            return null;
        }

        public GObject AddChild(GObject child)
        {
            if (child.parent != null) child.parent.RemoveChild(child);
            _children.Add(child);
            child.parent = this;
            return child;
        }

        public void RemoveChild(GObject child)
        {
            if (_children.Remove(child)) child.parent = null;
        }

        /// <summary>
        /// Ends the building of a component made from a package item; its children are in place by
        /// then.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConstructFromResource(List<GObject> objectPool, int poolIndex)
        {
        }

        public override void Dispose()
        {
            foreach (GObject child in _children.ToArray()) child.Dispose();
            base.Dispose();
        }
    }

    public class GList : GComponent { }

    public class GTextField : GObject
    {
        private readonly TextField _textField = new TextField();

        public GTextField() { _textField.gOwner = this; textFormat = new TextFormat(); }

        public TextField displayObject { get { return _textField; } }
        /// <summary>The object that owns this field's display object: the field itself.</summary>
        public GObject gOwner { get { return this; } }

        public string text
        {
            get { return this is GRichTextField ? _textField.htmlText : _textField.text; }
            set
            {
                if (this is GRichTextField) _textField.htmlText = value;
                else _textField.text = value;
            }
        }

        public Color color { get; set; }
        public int stroke { get; set; }
        public Color strokeColor { get; set; }
        public Vector2 shadowOffset { get; set; }
        public bool singleLine { get; set; }
        public AutoSizeType autoSize { get; set; }
        public AlignType align { get; set; }
        public VertAlignType verticalAlign { get; set; }
        public TextFormat textFormat { get; set; }
        public bool UBBEnabled { get; set; }
    }

    public class GRichTextField : GTextField { }

    public class GTextInput : GTextField
    {
        public string promptText { get; set; }
    }

    /// <summary>A component whose title is shown by its "title" text field.</summary>
    public class GLabel : GComponent
    {
        private string _title;

        /// <summary>
        /// Real FairyGUI finds a label's or button's title object among the children built from the
        /// package; this stub adds an empty title text field in the constructor, so every GLabel
        /// and GButton has one.
        /// </summary>
        public GLabel() { AddChild(new GTextField { name = "title" }); }

        public string title
        {
            get { return _title; }
            set { _title = value; GTextField tf = GetChild("title") as GTextField; if (tf != null) tf.text = value; }
        }
    }

    public class GButton : GComponent
    {
        private string _title;
        private string _selectedTitle;

        public GButton() { AddChild(new GTextField { name = "title" }); }

        public ButtonMode mode { get; set; }
        public string icon { get; set; }

        public string title
        {
            get { return _title; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _title = value; GTextField tf = GetTextField(); if (tf != null) tf.text = value; }
        }

        public string selectedTitle
        {
            get { return _selectedTitle; }
            // Real FairyGUI shows the selected title on a selected button; this stub only stores
            // it, and the title setter always shows the plain title.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _selectedTitle = value; }
        }

        public GTextField GetTextField() { return GetChild("title") as GTextField; }
    }

    public class GProgressBar : GComponent
    {
        private GObject _titleObject;

        public GProgressBar() { _titleObject = AddChild(new GTextField { name = "title" }); }
    }

    public class GImage : GObject
    {
        public NTexture texture { get; set; }
    }

    public class GLoader : GObject
    {
        public string url { get; set; }
    }

    public class Window : GComponent
    {
        private GComponent _contentPane;

        public GComponent contentPane
        {
            get { return _contentPane; }
            set { if (_contentPane != null) RemoveChild(_contentPane); _contentPane = value; if (value != null) AddChild(value); }
        }

        public bool isShowing { get { return parent != null; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            // Real Window.Show goes through GRoot.ShowWindow and initializes the window when it is
            // first shown; this stub only adds it to the root.
            GRoot.inst.AddChild(this);
        }

        public void HideImmediately()
        {
            if (parent != null) parent.RemoveChild(this);
        }
    }

    public class GRoot : GComponent
    {
        private GLabel _defaultTooltipWin;

        public GRoot() { name = "GRoot"; inst = this; }

        public static GRoot inst { get; private set; }

        /// <summary>Writes the message into the default tooltip window, child "tooltip" of the root.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowTooltips(string msg)
        {
            // Real FairyGUI makes the tooltip window from the UIConfig.tooltipsWin package URL and
            // shows it after a short delay; this stub makes a plain GLabel named tooltip and shows
            // it at once.
            if (_defaultTooltipWin == null) _defaultTooltipWin = new GLabel { name = "tooltip" };
            _defaultTooltipWin.title = msg;
            if (_defaultTooltipWin.parent != this) AddChild(_defaultTooltipWin);
        }

        public void HideTooltips()
        {
            if (_defaultTooltipWin != null && _defaultTooltipWin.parent == this) RemoveChild(_defaultTooltipWin);
        }
    }

    public class NTexture
    {
        public NTexture(Texture2D texture) { nativeTexture = texture; }
        public Texture nativeTexture { get; private set; }
        public bool disposed { get; private set; }
        /// <summary>
        /// Only sets the flag; real NTexture.Dispose also releases its native texture.
        /// </summary>
        public void Dispose() { disposed = true; }
    }

    public class PackageItem
    {
        public UIPackage owner;
        public PackageItemType type;
        public string id;
        public string name;
        public int width;
        public int height;
        public NTexture texture;
        public string[] branches;
    }

    public class UIPackage
    {
        private static readonly List<UIPackage> Packages = new List<UIPackage>();
        private readonly List<PackageItem> _items = new List<PackageItem>();
        private int _branchIndex = -1;

        public UIPackage(string id, string name) { this.id = id; this.name = name; }

        public string id { get; private set; }
        public string name { get; private set; }

        public static UIPackage AddPackage(UIPackage pkg) { Packages.Add(pkg); return pkg; }
        /// <summary>
        /// Only empties the list; real RemoveAllPackages also unloads each package's assets.
        /// </summary>
        public static void RemoveAllPackages() { Packages.Clear(); }
        public static List<UIPackage> GetPackages() { return new List<UIPackage>(Packages); }

        public PackageItem AddItem(PackageItemType type, string itemId, string itemName, int width = 0, int height = 0)
        {
            PackageItem item = new PackageItem { owner = this, type = type, id = itemId, name = itemName, width = width, height = height };
            _items.Add(item);
            return item;
        }

        public List<PackageItem> GetItems() { return _items; }

        public object GetItemAsset(PackageItem item)
        {
            // Non-image items give null here; real FairyGUI also loads movie clips, sounds, fonts
            // and other asset kinds.
            if (item.type != PackageItemType.Image) return null;
            if (item.texture == null) LoadImage(item);
            return item.texture;
        }

        /// <summary>"ui://Package/Item" by names becomes "ui://" + package id + item id.</summary>
        public static string NormalizeURL(string url)
        {
            // Unknown package or item names return the URL unchanged here; real NormalizeURL
            // returns null then.
            if (url == null || !url.StartsWith("ui://", StringComparison.Ordinal)) return url;
            int slash = url.IndexOf('/', 5);
            if (slash < 0) return url;
            string pkgName = url.Substring(5, slash - 5), itemName = url.Substring(slash + 1);
            foreach (UIPackage pkg in Packages)
                if (pkg.name == pkgName)
                    foreach (PackageItem item in pkg._items)
                        if (item.name == itemName) return "ui://" + pkg.id + item.id;
            return url;
        }

        /// <summary>Loads an image item's texture from the package atlas.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadImage(PackageItem item)
        {
            // Makes a blank texture of the item's size; real FairyGUI cuts the image out of the
            // package atlas.
            item.texture = new NTexture(new Texture2D(item.width, item.height, TextureFormat.ARGB32, false) { name = name + "@" + item.name });
        }
    }
}
