/*
 * The named colour sets the sphere, the buttons and the settings wells are painted in. The first is
 * the default; Skins holds the colours.
 */
namespace Yikou.Core;

public enum BreathSkin { Sky, Jade, Dusk, Ember }
