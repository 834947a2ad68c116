/*
 * Sends one Anthropic beta message request and returns the resulting BetaMessage; the send can be
 * cancelled.
 */
using Anthropic.Models.Beta.Messages;

namespace BradaRa.Agent;

public delegate Task<BetaMessage> MessageSender(MessageCreateParams parameters, CancellationToken cancellationToken);
