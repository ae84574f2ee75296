/*
 * Enumerates the states a token file can be in, as plain values.
 */
namespace TalneLor.Runtime;

public enum TokenFileStatus { Present, MissingFile, MissingToken, InvalidJson, Unreadable, TooLarge }
