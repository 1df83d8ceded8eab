/*
 * Input scopes for text entry, numbered from 0 (Default) to 10 (AsciiNumPad).
 */
namespace DorneBex.Gis.Devices.Configurations;

public enum InputScope
{
	Default = 0,
	Ascii = 1,
	NumbersAndPunctuation = 2,
	Url = 3,
	NumberPad = 4,
	PhonePad = 5,
	NamePhonePad = 6,
	Email = 7,
	DecimalPad = 8,
	Password = 9,
	AsciiNumPad = 10
}
