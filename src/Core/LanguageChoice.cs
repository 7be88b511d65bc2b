/*
 * The language a person picked. The order matches the rows of the settings window's language
 * list, which casts its selected index to this enum.
 */
namespace Yikou.Core;

public enum LanguageChoice { System, Chinese, English }
