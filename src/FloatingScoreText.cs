using UnityEngine;
using Parse;

/// <summary>A player's high score written in the sky at the distance where it was set.</summary>
public class FloatingScoreText : MonoBehaviour
{
	const float SKY_HEIGHT = 1500.0f;

	public void Initialize(ParseScore score)
	{
		transform.position = new Vector3((float)score.distance, SKY_HEIGHT, 0);
		GetComponent<TextMesh>().text = score.playerName + " " + score.score;
	}
}
