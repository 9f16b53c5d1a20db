namespace SlingMod { enum WearSlot { LeftShoulder } }  // temporary probe, deleted by whoever writes the real WearSlot
