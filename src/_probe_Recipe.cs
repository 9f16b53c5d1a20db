namespace SlingMod { sealed class Recipe { } }  // temporary probe, deleted by whoever writes the real Recipe
