// Written for the port: the animation states of a staff mesh. The int value is the Animator's
// "State" parameter; the name is the animator state ("Base Layer.<name>"), the trigger and the
// particle prefab "Particles/Staff/<name>".
public enum StaffMeshState
{
    Nothing,
    Idle,
    Idling,
    Walking,
    Sitting,
    Digging,
    Hoeing,
    Raking,
    Scything,
    Sowing,
    SowingSeedling,
    Planting,
    Spraying,
    Watering,
    Throwing,
    Uprooting,
    Cultivating,
    HarvestingLow,
    HarvestingMedium,
    HarvestingTrees,
    Apiary,
    VettingSmallAnimal,
    VettingMediumLargeAnimal,
    IdleKisten,
    WalkingKisten,
    HarvestingLowKisten,
    HarvestingMediumKisten,
    HarvestingTreesKisten
}
