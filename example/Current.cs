/*
 * Reaches Mixer through Engine.Audio, the namespace the type is declared in now.
 */
using Engine.Audio;

class Current
{
	Mixer mixer;
}
