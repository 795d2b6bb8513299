/*
 * Declares the two available languages, French and English.
 */
namespace TokenGUARD.Localization;

public enum Lang { Fr, En }
