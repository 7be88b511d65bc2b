/*
 * The look a person picked. The order matches the rows of the settings window's theme list, which
 * casts its selected index to this enum.
 */
namespace Yikou.Core;

public enum ThemeChoice { System, Light, Dark }
