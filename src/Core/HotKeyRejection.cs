/*
 * Why a shortcut was refused. HotKey.Rejection judges a combination, BreathModel adds Taken when
 * Windows will not register it, and HotKeyMessage turns the reason into text.
 */
namespace Yikou.Core;

public enum HotKeyRejection { None, Settings, Modifier, Unusable, Taken }
