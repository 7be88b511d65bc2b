/*
 * Where the update check stands; the About tab and the menu popup read it from UpdateCenter.
 */
namespace Yikou.Core;

public enum UpdateState { Idle, Checking, Current, Available, Failed }
