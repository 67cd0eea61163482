/*
 * Refers to Mixer and Gizmo under Engine and Engine.Tools, the namespaces their attributes say
 * they moved from.
 */
using Engine;

class Example
{
	Mixer mixer;
	Engine.Tools.Gizmo gizmo;
}
