// Stand-in for the game's own assembly (Assembly-CSharp): the enemy base class and the enemies the
// plug-in patches, with only the members the plug-in calls.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour { }
public class EnemyAICollisionDetect : MonoBehaviour { }
public class NutcrackerEnemyAI : EnemyAI { }
public class CrawlerAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class RedLocustBees : EnemyAI { }
public class JesterAI : EnemyAI { }
public class ForestGiantAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class CentipedeAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { }
public class SpringManAI : EnemyAI { }
public class RadMechAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class PumaAI : EnemyAI { }
public class DocileLocustBeesAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class FlowermanAI : EnemyAI { }
public class ClaySurgeonAI : EnemyAI { }
public class ButlerEnemyAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class GiantKiwiAI : EnemyAI { }
public class DoublewingAI : EnemyAI { }
public class BaboonBirdAI : EnemyAI { }
